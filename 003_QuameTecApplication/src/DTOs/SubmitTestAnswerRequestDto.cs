/*
 * Request body submitting one answer: the response being answered and the selected option, both as
 * strings.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class SubmitTestAnswerRequestDto
    {
        [DataMember(Name = "response_id")]
        public string ResponseId { get; set; }

        [DataMember(Name = "selected_option")]
        public string SelectedOption { get; set; }
    }
}
