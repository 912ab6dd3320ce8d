/*
 * One FAQ entry as a data contract with four string members: question, answer, title and
 * description.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class FaqItemDto
    {
        /// <summary>
        /// These members leave EmitDefaultValue at its default, so null values are still written on
        /// serialization.
        /// </summary>
        [DataMember(Name = "question")]
        public string Question { get; set; }

        [DataMember(Name = "answer")]
        public string Answer { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }
    }
}
