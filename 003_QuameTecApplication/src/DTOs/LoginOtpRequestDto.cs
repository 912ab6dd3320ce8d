/*
 * Request body holding only the mobile number under the camelCase key mobileNumber, which is
 * omitted when null.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class LoginOtpRequestDto
    {
        [DataMember(Name = "mobileNumber", EmitDefaultValue = false)]
        public string MobileNumber { get; set; }
    }
}
