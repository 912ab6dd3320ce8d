/*
 * Request body asking to move to another standard, with an optional reason that is left out of
 * output when null.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class ClassChangeRequestDto
    {
        [DataMember(Name = "standard_id")]
        public string StandardId { get; set; }

        [DataMember(Name = "reason", EmitDefaultValue = false)]
        public string Reason { get; set; }
    }
}
