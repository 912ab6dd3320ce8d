/*
 * Shapes for signup: an OTP request for a mobile number and user type, the profile details sent
 * after it, and the session envelope returned inside auth replies. Key styles differ: the OTP
 * request uses mobileNumber, while the profile and session use mobile_number, so these members are
 * not interchangeable on the wire. Every member is omitted when it holds null or zero.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class SignupOtpRequestDto
    {
        [DataMember(Name = "mobileNumber", EmitDefaultValue = false)]
        public string MobileNumber { get; set; }

        /// <summary>
        /// TypeId is an int, so a TypeId of 0 is left out of the request entirely.
        /// </summary>
        [DataMember(Name = "type_id", EmitDefaultValue = false)]
        public int TypeId { get; set; }
    }

    [DataContract]
    public sealed class SignupProfileRequestDto
    {
        /// <summary>
        /// The profile is sent by names such as board_name, medium_name and standard_name, not by
        /// the ids that StudentProfileDto also carries.
        /// </summary>
        [DataMember(Name = "full_name", EmitDefaultValue = false)]
        public string FullName { get; set; }

        [DataMember(Name = "school_name", EmitDefaultValue = false)]
        public string SchoolName { get; set; }

        [DataMember(Name = "board_name", EmitDefaultValue = false)]
        public string BoardName { get; set; }

        [DataMember(Name = "medium_name", EmitDefaultValue = false)]
        public string MediumName { get; set; }

        [DataMember(Name = "standard_name", EmitDefaultValue = false)]
        public string StandardName { get; set; }

        [DataMember(Name = "city", EmitDefaultValue = false)]
        public string City { get; set; }

        [DataMember(Name = "mobile_number", EmitDefaultValue = false)]
        public string MobileNumber { get; set; }
    }

    /// <summary>
    /// Nested envelope inside auth responses: { user_id, profile_id, student_id, user_type_id, mobile_number, display_name,
    /// identity_signature, type }. Wire snake_case.
    /// </summary>
    [DataContract]
    public sealed class AuthSessionDto
    {
        /// <summary>
        /// Every session field is a string, ids included, so a numeric id has to be parsed before
        /// it is used as a number.
        /// </summary>
        [DataMember(Name = "user_id", EmitDefaultValue = false)]
        public string UserId { get; set; }

        [DataMember(Name = "profile_id", EmitDefaultValue = false)]
        public string ProfileId { get; set; }

        [DataMember(Name = "student_id", EmitDefaultValue = false)]
        public string StudentId { get; set; }

        [DataMember(Name = "user_type_id", EmitDefaultValue = false)]
        public string UserTypeId { get; set; }

        [DataMember(Name = "mobile_number", EmitDefaultValue = false)]
        public string MobileNumber { get; set; }

        [DataMember(Name = "display_name", EmitDefaultValue = false)]
        public string DisplayName { get; set; }

        [DataMember(Name = "identity_signature", EmitDefaultValue = false)]
        public string IdentitySignature { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }
    }
}
