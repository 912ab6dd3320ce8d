/*
 * Request body that names a test attempt by its integer id.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class CompleteTestRequestDto
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }
    }
}
