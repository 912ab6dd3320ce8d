using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Paired-client side of pairing discovery: scans only this
    /// subnet's own /24 (never the whole network / no background auto-scan --
    /// explicit operator action only) for the master's pairing
    /// discovery listener, and requests pairing once there. No challenge code
    /// involved (superseded -- the master is trusted from its visible discovered
    /// name/IP alone).
    /// </summary>
    public interface IPairingDiscoveryService
    {
        Task<IList<DiscoveredMasterDto>> DiscoverMastersAsync();
        /// <summary>
        /// Takes a single host name or IP address the operator supplies.
        /// </summary>
        Task<DiscoveredMasterDto> ProbeHostAsync(string hostOrIp);
        /// <summary>
        /// The command port should be the one Start returned on IPairedClientCommandListener, so
        /// the master can connect back.
        /// </summary>
        Task<PairingResultDto> RequestPairingAsync(DiscoveredMasterDto master, string clientId, string clientDeviceName, int commandPort);
        /// <summary>
        /// The token is passed separately from the configuration and is never stored on it.
        /// </summary>
        Task<AuthResultDto> FetchMasterSessionAsync(PairingConfigurationDto config, string token);
    }
}
