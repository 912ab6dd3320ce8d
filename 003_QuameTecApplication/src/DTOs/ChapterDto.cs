/*
 * A chapter row from the server, and a wrapper that groups chapters with whole-number totals.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class ChapterDto
    {
        [DataMember(Name = "chapter_id", EmitDefaultValue = false)]
        public string ChapterId { get; set; }

        [DataMember(Name = "chapter_name", EmitDefaultValue = false)]
        public string ChapterName { get; set; }

        [DataMember(Name = "subject_name", EmitDefaultValue = false)]
        public string SubjectName { get; set; }

        /// <summary>
        /// Counts stay as strings under total_ keys, and a missing key leaves null rather than
        /// zero.
        /// </summary>
        [DataMember(Name = "total_topics", EmitDefaultValue = false)]
        public string TopicCount { get; set; }

        [DataMember(Name = "total_exercises", EmitDefaultValue = false)]
        public string ExerciseCount { get; set; }

        [DataMember(Name = "total_tests", EmitDefaultValue = false)]
        public string TestCount { get; set; }
    }

    /// <summary>
    /// Has no DataContract attribute, so its members carry no wire names; unlike ChapterDto, it
    /// holds its totals as int.
    /// </summary>
    public sealed class ChapterResponseDto
    {
        public IList<ChapterDto> Chapters { get; set; }
        public int TotalLessons { get; set; }
        public int TotalExercises { get; set; }
        public int TotalTests { get; set; }
    }
}
