/*
 * Maps one topic row from the server to typed properties, and every member is skipped on write
 * when it is null.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    /// <summary>
    /// One content row (topic), distinguished by the `type` column. Wire format
    /// follows the snake_case convention.
    /// </summary>
    [DataContract]
    public sealed class ContentItemDto
    {
        [DataMember(Name = "topic_id", EmitDefaultValue = false)]
        public string TopicId { get; set; }

        [DataMember(Name = "topic_name", EmitDefaultValue = false)]
        public string TopicName { get; set; }

        [DataMember(Name = "topic_description", EmitDefaultValue = false)]
        public string TopicDescription { get; set; }

        [DataMember(Name = "video_url", EmitDefaultValue = false)]
        public string VideoUrl { get; set; }

        /// <summary>
        /// The type key is free text; no fixed set of values is enforced here.
        /// </summary>
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "chapter_name", EmitDefaultValue = false)]
        public string ChapterName { get; set; }

        [DataMember(Name = "subject_name", EmitDefaultValue = false)]
        public string SubjectName { get; set; }

        /// <summary>
        /// Nullable, so a missing display_order stays null instead of 0, which lets callers tell an
        /// absent order from a zero one.
        /// </summary>
        [DataMember(Name = "display_order", EmitDefaultValue = false)]
        public int? DisplayOrder { get; set; }

        /// <summary>
        /// Playback position and completion arrive here as strings, while
        /// VideoProgressUpdateRequestDto sends them as double and int.
        /// </summary>
        [DataMember(Name = "last_position_seconds", EmitDefaultValue = false)]
        public string LastPositionSeconds { get; set; }

        [DataMember(Name = "is_completed", EmitDefaultValue = false)]
        public string IsCompleted { get; set; }
    }
}
