/*
 * Totals for one student: completed topics, tests, AI quizzes and chapters, plus mistakes and an
 * average, all kept as strings.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class StudentStatsDto
    {
        [DataMember(Name = "total_topics_completed", EmitDefaultValue = false)]
        public string TotalTopicsCompleted { get; set; }

        [DataMember(Name = "total_tests_completed", EmitDefaultValue = false)]
        public string TotalTestsCompleted { get; set; }

        [DataMember(Name = "total_mistakes", EmitDefaultValue = false)]
        public string TotalMistakes { get; set; }

        /// <summary>
        /// avg_correct_answers stays as text; no rounding or parsing happens here.
        /// </summary>
        [DataMember(Name = "avg_correct_answers", EmitDefaultValue = false)]
        public string AverageCorrectAnswers { get; set; }

        [DataMember(Name = "total_ai_quiz_completed", EmitDefaultValue = false)]
        public string TotalAiQuizCompleted { get; set; }

        [DataMember(Name = "total_chapters_completed", EmitDefaultValue = false)]
        public string TotalChaptersCompleted { get; set; }
    }
}
