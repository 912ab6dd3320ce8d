/*
 * Two app preference flags kept as a data contract; with EmitDefaultValue false, a false flag is
 * left out on write and reads back as false when absent.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class AppPreferencesDto
    {
        [DataMember(Name = "allowOfflinePackageDeletion", EmitDefaultValue = false)]
        public bool AllowOfflinePackageDeletion { get; set; }

        [DataMember(Name = "wasMasterModeEnabled", EmitDefaultValue = false)]
        public bool WasMasterModeEnabled { get; set; }
    }
}
