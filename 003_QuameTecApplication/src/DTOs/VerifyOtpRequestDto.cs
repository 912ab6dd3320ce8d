/*
 * Request body pairing a mobile number with the OTP to check; both members are omitted when null.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class VerifyOtpRequestDto
    {
        [DataMember(Name = "mobileNumber", EmitDefaultValue = false)]
        public string MobileNumber { get; set; }

        [DataMember(Name = "otp", EmitDefaultValue = false)]
        public string Otp { get; set; }
    }
}
