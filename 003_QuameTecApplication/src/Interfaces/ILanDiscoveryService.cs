using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// SCOPING NOTE: UDP-broadcast auto-discovery, 4-digit challenge pairing, and
    /// persistent client tokens (PairingDesignDocument.md) were judged not worth the
    /// extra development/testing effort -- too fragmentary to build confidently at
    /// this stage. What is supported instead: a plainly-reachable LAN path (Ethernet/
    /// leased line/hotspot/VPN/Tailscale-style/router routing -- anything that works
    /// like an ordinary network once the OS reports a non-loopback private IPv4, with
    /// no site-specific DNS/IP hardcoding) accepting a MANIAC-generated package envelope
    /// as the connection config, via a manual TCP/UNC probe -- explicit operator action,
    /// never a background scan. UsbDetectionService stays completely untouched;
    /// content still always imports into this device's own library, never streamed
    /// live from a sharing server.
    /// </summary>
    public interface ILanDiscoveryService
    {
        /// <summary>
        /// Per the notice above, servers are reached through ProbeServerAsync on explicit operator
        /// action. Do not add a background scan here.
        /// </summary>
        Task<IList<DiscoveredLanServerDto>> DiscoverServersAsync();
        /// <summary>
        /// Returns null when the host does not answer as a sharing server. The input may be a
        /// computer name or an address.
        /// </summary>
        Task<DiscoveredLanServerDto?> ProbeServerAsync(string computerNameOrAddress);
    }
}
