/*
 * Per-subject summary for relearning: subject id and name with counts of attempted chapters and
 * mistakes, the counts carried as strings.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class RelearnSubjectDto
    {
        [DataMember(Name = "subject_id")]
        public string SubjectId { get; set; }

        [DataMember(Name = "subject_name")]
        public string SubjectName { get; set; }

        [DataMember(Name = "chapters_attempted")]
        public string ChaptersAttempted { get; set; }

        [DataMember(Name = "total_mistakes")]
        public string TotalMistakes { get; set; }
    }
}
