/*
 * Data contracts for chapter tests: a test listing entry, a per-question row, the response that
 * opens an attempt and the result after it. TestQuestionDto is shared by the start and result
 * replies, so both use the same row shape, including selected_option and is_correct. Every value
 * is a string, counts and flags included. No member sets EmitDefaultValue, so null members are
 * written out.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class ChapterTestDto
    {
        [DataMember(Name = "test_id")] public string TestId { get; set; }
        [DataMember(Name = "test_name")] public string TestName { get; set; }
        [DataMember(Name = "description")] public string Description { get; set; }
        [DataMember(Name = "instruction")] public string Instruction { get; set; }
        [DataMember(Name = "duration")] public string Duration { get; set; }
        [DataMember(Name = "total_marks")] public string TotalMarks { get; set; }
        [DataMember(Name = "total_questions")] public string TotalQuestions { get; set; }
        [DataMember(Name = "total_attempts")] public string TotalAttempts { get; set; }
        /// <summary>
        /// negative_marks is kept as text; nothing here turns it into a number.
        /// </summary>
        [DataMember(Name = "negative_marks")] public string NegativeMarks { get; set; }
    }

    [DataContract]
    public sealed class TestQuestionDto
    {
        [DataMember(Name = "test_response_id")] public string TestResponseId { get; set; }
        /// <summary>
        /// Each row repeats the attempt_id of its envelope as a string.
        /// </summary>
        [DataMember(Name = "attempt_id")] public string AttemptId { get; set; }
        [DataMember(Name = "question_id")] public string QuestionId { get; set; }
        [DataMember(Name = "question_text")] public string QuestionText { get; set; }
        [DataMember(Name = "option_a")] public string OptionA { get; set; }
        [DataMember(Name = "option_b")] public string OptionB { get; set; }
        [DataMember(Name = "option_c")] public string OptionC { get; set; }
        [DataMember(Name = "option_d")] public string OptionD { get; set; }
        [DataMember(Name = "correct_option")] public string CorrectOption { get; set; }
        [DataMember(Name = "selected_option")] public string SelectedOption { get; set; }
        /// <summary>
        /// is_correct is a string, not a bool, so any comparison has to match the text the server
        /// sends.
        /// </summary>
        [DataMember(Name = "is_correct")] public string IsCorrect { get; set; }
    }

    [DataContract]
    public sealed class TestStartResponseDto
    {
        [DataMember(Name = "attempt_id")] public string AttemptId { get; set; }
        [DataMember(Name = "questions")] public List<TestQuestionDto> Questions { get; set; }
    }

    [DataContract]
    public sealed class TestResultDto
    {
        /// <summary>
        /// Score fields are strings; a percentage needs total_correct and total_questions parsed
        /// first, so "7" and "10" give 70.
        /// </summary>
        [DataMember(Name = "attempt_id")] public string AttemptId { get; set; }
        [DataMember(Name = "total_correct")] public string TotalCorrect { get; set; }
        [DataMember(Name = "total_questions")] public string TotalQuestions { get; set; }
        [DataMember(Name = "total_time")] public string TotalTime { get; set; }
        [DataMember(Name = "total_attempts")] public string TotalAttempts { get; set; }
        [DataMember(Name = "questions")] public List<TestQuestionDto> Questions { get; set; }
    }
}
