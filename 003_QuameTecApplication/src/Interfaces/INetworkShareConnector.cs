using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// OS-level share authentication (net use-equivalent) -- see
    /// ILanDiscoveryService's notice for the scoping note. Platform-specific
    /// by nature, so lives behind its own interface rather than inlined into
    /// DiscoveryService.
    /// </summary>
    public interface INetworkShareConnector
    {
        /// <summary>
        /// The password is passed per call and is not taken from the configuration DTO.
        /// </summary>
        void EnsureConnected(LanServerConfigurationDto configuration, string password);
        /// <summary>
        /// Needs only the configuration, with no password.
        /// </summary>
        void Disconnect(LanServerConfigurationDto configuration);
    }
}
