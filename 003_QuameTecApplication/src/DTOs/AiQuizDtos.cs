/*
 * Data contracts for the AI quiz round trip. A start request names the subject, chapter and
 * question count, and the result carries the attempt id and the generated questions. A submit
 * request sends answers back under that attempt id and gets a plain success and message reply.
 * Wire keys come from each DataMember Name, so renaming a property does not change its JSON key.
 * Members marked EmitDefaultValue false are left out when they hold false, zero or null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class AiQuizStartRequestDto
    {
        /// <summary>
        /// Start request members have no EmitDefaultValue setting, so zero ids and a null
        /// chapter_name are still written out.
        /// </summary>
        [DataMember(Name = "subject_id")] public int SubjectId { get; set; }
        [DataMember(Name = "chapter_id")] public int ChapterId { get; set; }
        [DataMember(Name = "chapter_name")] public string ChapterName { get; set; }
        [DataMember(Name = "numQuestions")] public int NumQuestions { get; set; }
    }

    [DataContract]
    public sealed class AiQuizResultDto
    {
        [DataMember(Name = "success", EmitDefaultValue = false)]
        public bool Success { get; set; }

        /// <summary>
        /// Not a data member, so it is never serialized. It is true only when the server reports
        /// success and gives a positive attempt id; for example, success true with attempt_id
        /// missing leaves AttemptId at 0 and this false.
        /// </summary>
        public bool IsSuccess => Success && AttemptId > 0;

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }

        [DataMember(Name = "attempt_id", EmitDefaultValue = false)]
        public int AttemptId { get; set; }

        [DataMember(Name = "data", EmitDefaultValue = false)]
        public List<AiQuizQuestionDto> Data { get; set; }
    }

    [DataContract]
    public sealed class AiQuizQuestionDto
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string QuestionId { get; set; }
        [DataMember(Name = "type", EmitDefaultValue = false)] public string QuestionType { get; set; }
        [DataMember(Name = "question_text", EmitDefaultValue = false)] public string QuestionText { get; set; }
        [DataMember(Name = "options", EmitDefaultValue = false)] public List<string> Options { get; set; }
        [DataMember(Name = "correct_answer", EmitDefaultValue = false)] public string CorrectAnswer { get; set; }
        [DataMember(Name = "explanation", EmitDefaultValue = false)] public string Explanation { get; set; }
        [DataMember(Name = "columnA", EmitDefaultValue = false)] public List<string> ColumnA { get; set; }
        [DataMember(Name = "columnB", EmitDefaultValue = false)] public List<string> ColumnB { get; set; }

        /// <summary>
        /// Each question can carry its own attempt_id; when the key is absent it reads as 0.
        /// </summary>
        [DataMember(Name = "attempt_id", EmitDefaultValue = false)] public int AttemptId { get; set; }
    }

    [DataContract]
    public sealed class AiQuizAnswerDto
    {
        /// <summary>
        /// Question ids are int here but string on AiQuizQuestionDto, so a returned id has to be
        /// parsed before it goes into an answer.
        /// </summary>
        [DataMember(Name = "question_id")] public int QuestionId { get; set; }
        [DataMember(Name = "selected_answer")] public string SelectedAnswer { get; set; }
    }

    [DataContract]
    public sealed class AiQuizSubmitRequestDto
    {
        [DataMember(Name = "attempt_id")] public int AttemptId { get; set; }
        [DataMember(Name = "answers")] public List<AiQuizAnswerDto> Answers { get; set; }
    }

    [DataContract]
    public sealed class AiQuizSubmitResultDto
    {
        [DataMember(Name = "success", EmitDefaultValue = false)]
        public bool Success { get; set; }

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
