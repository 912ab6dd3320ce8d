/*
 * One exam paper listing entry. It ties a paper to its subject and optionally a chapter, and holds
 * links to the question and answer PDFs, a view count and a status, all as strings.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class ExamPaperDto
    {
        [DataMember(Name = "paper_id", EmitDefaultValue = false)]
        public string PaperId { get; set; }

        [DataMember(Name = "subject_id", EmitDefaultValue = false)]
        public string SubjectId { get; set; }

        [DataMember(Name = "subject_name", EmitDefaultValue = false)]
        public string SubjectName { get; set; }

        [DataMember(Name = "paper_type", EmitDefaultValue = false)]
        public string PaperType { get; set; }

        [DataMember(Name = "paper_name", EmitDefaultValue = false)]
        public string PaperName { get; set; }

        /// <summary>
        /// The key set maps to a property of the same name; set is only a contextual keyword in C#,
        /// so it is valid as a property name.
        /// </summary>
        [DataMember(Name = "set", EmitDefaultValue = false)]
        public string Set { get; set; }

        [DataMember(Name = "chapter_id", EmitDefaultValue = false)]
        public string ChapterId { get; set; }

        [DataMember(Name = "chapter_name", EmitDefaultValue = false)]
        public string ChapterName { get; set; }

        /// <summary>
        /// The two PDF urls are mapped independently, so either one can be null while the other is
        /// set.
        /// </summary>
        [DataMember(Name = "question_pdf_url", EmitDefaultValue = false)]
        public string QuestionPdfUrl { get; set; }

        [DataMember(Name = "answer_pdf_url", EmitDefaultValue = false)]
        public string AnswerPdfUrl { get; set; }

        /// <summary>
        /// view_count and status are strings, and nothing here checks their content.
        /// </summary>
        [DataMember(Name = "view_count", EmitDefaultValue = false)]
        public string ViewCount { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }
    }
}
