/*
 * Carries one bookmark entry as a data contract that maps snake_case keys such as chapter_id and
 * topic_name onto string properties.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class BookmarkItemDto
    {
        /// <summary>
        /// EmitDefaultValue = false leaves a null member out of serialized output, so an unset id
        /// writes no chapter_id key.
        /// </summary>
        [DataMember(Name = "chapter_id", EmitDefaultValue = false)]
        public string ChapterId { get; set; }

        [DataMember(Name = "chapter_name", EmitDefaultValue = false)]
        public string ChapterName { get; set; }

        [DataMember(Name = "subject_name", EmitDefaultValue = false)]
        public string SubjectName { get; set; }

        [DataMember(Name = "topic_id", EmitDefaultValue = false)]
        public string TopicId { get; set; }

        [DataMember(Name = "topic_name", EmitDefaultValue = false)]
        public string TopicName { get; set; }
    }
}
