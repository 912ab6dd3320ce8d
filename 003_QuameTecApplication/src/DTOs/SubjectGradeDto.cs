/*
 * Per-subject grading row with an icon, a video percent, and completed and total counts, all as
 * strings.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class SubjectGradeDto
    {
        [DataMember(Name = "subject_id", EmitDefaultValue = false)]
        public string SubjectId { get; set; }

        [DataMember(Name = "subject_name", EmitDefaultValue = false)]
        public string SubjectName { get; set; }

        [DataMember(Name = "image_url", EmitDefaultValue = false)]
        public string IconUrl { get; set; }

        /// <summary>
        /// video_percent is supplied directly and is not derived here from completed_count and
        /// total_count.
        /// </summary>
        [DataMember(Name = "video_percent", EmitDefaultValue = false)]
        public string VideoPercent { get; set; }

        [DataMember(Name = "completed_count", EmitDefaultValue = false)]
        public string CompletedCount { get; set; }

        [DataMember(Name = "total_count", EmitDefaultValue = false)]
        public string TotalCount { get; set; }
    }
}
