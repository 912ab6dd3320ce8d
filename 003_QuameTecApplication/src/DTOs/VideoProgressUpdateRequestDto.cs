/*
 * Request body reporting a topic's playback position and completion state.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class VideoProgressUpdateRequestDto
    {
        [DataMember(Name = "topic_id", EmitDefaultValue = false)]
        public string TopicId { get; set; }

        /// <summary>
        /// IsCompleted is an int flag; with EmitDefaultValue false, a value of 0 and a position of
        /// 0.0 are both left out, so an unfinished video at its start sends only topic_id.
        /// </summary>
        [DataMember(Name = "is_completed", EmitDefaultValue = false)]
        public int IsCompleted { get; set; }

        [DataMember(Name = "last_position_seconds", EmitDefaultValue = false)]
        public double LastPositionSeconds { get; set; }
    }
}
