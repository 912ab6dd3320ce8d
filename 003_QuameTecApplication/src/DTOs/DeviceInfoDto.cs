/*
 * One signed-in device entry, as listed in AuthResultDto.Devices, with its token id, device
 * details, client address and three timestamps.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class DeviceInfoDto
    {
        /// <summary>
        /// Id is a long; with EmitDefaultValue false, an Id of 0 is omitted on write, and a missing
        /// id reads as 0.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public long Id { get; set; }

        [DataMember(Name = "jti", EmitDefaultValue = false)]
        public string Jti { get; set; }

        [DataMember(Name = "device_type", EmitDefaultValue = false)]
        public string DeviceType { get; set; }

        [DataMember(Name = "device_id", EmitDefaultValue = false)]
        public string DeviceId { get; set; }

        [DataMember(Name = "device_label", EmitDefaultValue = false)]
        public string DeviceLabel { get; set; }

        [DataMember(Name = "ip", EmitDefaultValue = false)]
        public string Ip { get; set; }

        [DataMember(Name = "user_agent", EmitDefaultValue = false)]
        public string UserAgent { get; set; }

        /// <summary>
        /// The property names end in Utc but the wire keys do not; the values are plain strings.
        /// </summary>
        [DataMember(Name = "last_active_at", EmitDefaultValue = false)]
        public string LastActiveAtUtc { get; set; }

        [DataMember(Name = "expires_at", EmitDefaultValue = false)]
        public string ExpiresAtUtc { get; set; }

        [DataMember(Name = "created_at", EmitDefaultValue = false)]
        public string CreatedAtUtc { get; set; }

        /// <summary>
        /// A missing is_current reads as false, so only an entry the server flags shows as current.
        /// </summary>
        [DataMember(Name = "is_current", EmitDefaultValue = false)]
        public bool IsCurrent { get; set; }
    }
}
