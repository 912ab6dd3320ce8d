/*
 * Per-subject lesson progress, with completed and total counts and a percent, all held as strings
 * as received.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class LessonProgressDto
    {
        [DataMember(Name = "subject_id", EmitDefaultValue = false)]
        public string SubjectId { get; set; }

        [DataMember(Name = "subject_name", EmitDefaultValue = false)]
        public string SubjectName { get; set; }

        /// <summary>
        /// image_url maps to SubjectIconUrl here, while SubjectDto maps the same key to IconUrl.
        /// </summary>
        [DataMember(Name = "image_url", EmitDefaultValue = false)]
        public string SubjectIconUrl { get; set; }

        [DataMember(Name = "completed_count", EmitDefaultValue = false)]
        public string CompletedCount { get; set; }

        [DataMember(Name = "total_count", EmitDefaultValue = false)]
        public string TotalCount { get; set; }

        /// <summary>
        /// progress_percent arrives ready-made; it is not computed here from completed_count and
        /// total_count.
        /// </summary>
        [DataMember(Name = "progress_percent", EmitDefaultValue = false)]
        public string ProgressPercent { get; set; }
    }
}
