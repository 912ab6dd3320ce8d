/*
 * Reply shape for authentication calls: a success flag, a message, an access token, nested session
 * data, a code, the device list and two timestamp strings.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class AuthResultDto
    {
        /// <summary>
        /// Bound to the key success, so a reply without that key reads as not successful.
        /// </summary>
        [DataMember(Name = "success", EmitDefaultValue = false)]
        public bool IsSuccess { get; set; }

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }

        [DataMember(Name = "token", EmitDefaultValue = false)]
        public string AccessToken { get; set; }

        /// <summary>Nested envelope: { user_id, profile_id, student_id,
        /// user_type_id, mobile_number, display_name, identity_signature, type }.</summary>
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public AuthSessionDto Session { get; set; }

        [DataMember(Name = "code", EmitDefaultValue = false)]
        public string Code { get; set; }

        [DataMember(Name = "devices", EmitDefaultValue = false)]
        public DeviceInfoDto[] Devices { get; set; }

        /// <summary>
        /// Both underscore-prefixed timestamps stay as raw strings, and nothing here parses them.
        /// </summary>
        [DataMember(Name = "_saved_at_utc", EmitDefaultValue = false)]
        public string SavedAtUtc { get; set; }

        [DataMember(Name = "_server_time_utc", EmitDefaultValue = false)]
        public string ServerTimeUtc { get; set; }
    }
}
