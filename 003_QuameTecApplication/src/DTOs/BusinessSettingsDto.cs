/*
 * Holds app-wide settings read from a data contract: maintenance state and message, a minimum
 * version, and update text and link, all as strings.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class BusinessSettingsDto
    {
        /// <summary>
        /// Kept as raw text, and this type parses no flag from it.
        /// </summary>
        [DataMember(Name = "maintenance_mode")]
        public string MaintenanceMode { get; set; }

        [DataMember(Name = "maintenance_message")]
        public string MaintenanceMessage { get; set; }

        [DataMember(Name = "min_version")]
        public string MinVersion { get; set; }

        [DataMember(Name = "update_message")]
        public string UpdateMessage { get; set; }

        [DataMember(Name = "update_url")]
        public string UpdateUrl { get; set; }
    }
}
