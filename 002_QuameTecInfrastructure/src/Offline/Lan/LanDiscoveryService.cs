using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.Lan
{
    /// <summary>
    /// Finds devices on the local /24 subnet. Each host is checked in layers:
    /// <list type="number">
    ///   <item>an ICMP ping with a 300 ms timeout;</item>
    ///   <item>reverse DNS (<see cref="Dns.GetHostEntry(IPAddress)"/>) for a hostname;</item>
    ///   <item>share enumeration (<c>NetShareEnum</c> in <c>netapi32.dll</c>) listing each
    ///   responding host's shared folders.</item>
    /// </list>
    /// Every per-host call catches and degrades to a partial result rather than aborting the
    /// whole scan.
    /// </summary>
    public sealed class LanDiscoveryService : ILanDiscoveryService
    {
        /// <summary>
        /// Per-host ping timeout.
        /// </summary>
        private const int PingTimeoutMs = 300;

        /// <summary>
        /// Maximum number of concurrent ping probes.
        /// </summary>
        private const int MaxConcurrentPings = 64;

        /// <summary>
        /// Filename of each package's manifest inside a share.
        /// </summary>
        private const string ManifestFileName = "manifest.json";

        /// <summary>
        /// <c>SHARE_INFO_1</c>'s <c>shi1_type</c> value for a plain disk share (<c>STYPE_DISKTREE</c>).
        /// </summary>
        private const uint STYPE_DISKTREE = 0;

        /// <summary>
        /// <c>STYPE_SPECIAL</c> - hidden/administrative shares (<c>ADMIN$</c>, <c>C$</c>, <c>IPC$</c>,
        /// ...) set this high bit.
        /// </summary>
        private const uint STYPE_SPECIAL = 0x80000000;

        /// <summary>
        /// Mirror of <c>SHARE_INFO_1</c> (lmshare.h, level 1), as used by <see cref="NetShareEnum"/>.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHARE_INFO_1
        {
            public string? shi1_netname;
            public uint shi1_type;
            public string? shi1_remark;
        }

        /// <summary>
        /// <c>NetShareEnum</c> (netapi32.dll) - enumerates the shared resources exported by the
        /// host named by <paramref name="serverName"/>.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(
            string serverName,
            int level,
            out IntPtr bufPtr,
            int prefMaxLen,
            out int entriesRead,
            out int totalEntries,
            ref int resumeHandle);

        /// <summary>
        /// <c>NetApiBufferFree</c> (netapi32.dll) - releases a buffer returned by
        /// <see cref="NetShareEnum"/>.
        /// </summary>
        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <inheritdoc />
        public async Task<IList<DiscoveredLanServerDto>> DiscoverServersAsync()
        {
            string? localSubnetPrefix = GetLocalSubnetPrefix();
            if (localSubnetPrefix == null)
            {
                return new List<DiscoveredLanServerDto>();
            }

            SemaphoreSlim throttle = new SemaphoreSlim(MaxConcurrentPings);
            IEnumerable<string> candidateAddresses =
                Enumerable.Range(1, 254).Select(i => localSubnetPrefix + "." + i);

            IEnumerable<Task<DiscoveredLanServerDto?>> probeTasks = candidateAddresses.Select(async address =>
            {
                // At most 64 probes run at once; Release in finally frees the slot even when a
                // probe throws.
                await throttle.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Only hosts that answer the ping get the (slower) DNS/share-enumeration pass.
                    if (!await IsRespondingAsync(address).ConfigureAwait(false))
                        return null;

                    // Probe pings the host again synchronously and does DNS and share enumeration
                    // while still holding a throttle slot.
                    return Probe(address);
                }
                finally
                {
                    throttle.Release();
                }
            });

            DiscoveredLanServerDto?[] results = await Task.WhenAll(probeTasks).ConfigureAwait(false);
            // Hosts that did not answer come back as null and are dropped; the order follows the
            // address order.
            return results.Where(r => r != null).ToList();
        }

        /// <inheritdoc />
        public Task<DiscoveredLanServerDto> ProbeServerAsync(string computerNameOrAddress)
        {
            return Task.Run(() => Probe(computerNameOrAddress));
        }

        /// <summary>
        /// Synchronous core of <see cref="ProbeServerAsync"/>, also used per host by
        /// <see cref="DiscoverServersAsync"/>.
        /// </summary>
        private DiscoveredLanServerDto Probe(string computerNameOrAddress)
        {
            ResolveNames(computerNameOrAddress, out string? ipAddress, out string? computerName);

            // Falls back to the raw input when resolution failed, so a name that DNS cannot
            // resolve may still be pinged.
            bool isOnline = IsResponding(ipAddress ?? computerNameOrAddress);

            DiscoveredLanServerDto dto = new DiscoveredLanServerDto
            {
                ComputerName = computerName ?? computerNameOrAddress,
                IpAddress = ipAddress ?? computerNameOrAddress,
                IsOnline = isOnline
            };

            if (!isOnline)
            {
                dto.StatusMessage = "Did not respond.";
                dto.SharedFolders = string.Empty;
                return dto;
            }

            // Shares are listed by computer name, which is the IP string when no reverse DNS name
            // was found.
            dto.SharedFolders = DescribeShares(dto.ComputerName);
            dto.StatusMessage = "Reachable.";
            return dto;
        }

        /// <summary>
        /// Resolves <paramref name="computerNameOrAddress"/> into whichever of IP/hostname is known,
        /// filling in the other where possible.
        /// </summary>
        private static void ResolveNames(
            string computerNameOrAddress,
            out string? ipAddress,
            out string? computerName)
        {
            ipAddress = null;
            computerName = null;

            if (IPAddress.TryParse(computerNameOrAddress, out IPAddress? parsedAddress))
            {
                ipAddress = computerNameOrAddress;
                try
                {
                    IPHostEntry entry = Dns.GetHostEntry(parsedAddress);
                    computerName = FirstLabel(entry.HostName);
                }
                catch (Exception)
                {
                    // No reverse DNS record - IP-only host.
                }
            }
            else
            {
                computerName = computerNameOrAddress;
                try
                {
                    IPAddress[] addresses = Dns.GetHostAddresses(computerNameOrAddress);
                    // Only IPv4 is taken, matching the IPv4-only subnet scan; a host with only
                    // IPv6 keeps a null address.
                    IPAddress? firstIPv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (firstIPv4 != null)
                        ipAddress = firstIPv4.ToString();
                }
                catch (Exception)
                {
                    // Name could not be resolved.
                }
            }
        }

        private static string FirstLabel(string? hostName)
        {
            if (string.IsNullOrEmpty(hostName))
                return hostName!;

            int dotIndex = hostName.IndexOf('.');
            // dotIndex > 0 keeps a name that begins with a dot whole; "pc1.school.local" becomes
            // "pc1".
            return dotIndex > 0 ? hostName.Substring(0, dotIndex) : hostName;
        }

        /// <summary>
        /// Synchronous per-host reachability probe used by <see cref="Probe"/>.
        /// </summary>
        private static bool IsResponding(string hostOrAddress)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(hostOrAddress, PingTimeoutMs);
                    return reply != null && reply.Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Asynchronous per-host reachability probe used by <see cref="DiscoverServersAsync"/>;
        /// awaits <see cref="Ping.SendPingAsync(string, int)"/> rather than blocking a thread-pool
        /// thread while waiting for the reply.
        /// </summary>
        private static async Task<bool> IsRespondingAsync(string hostOrAddress)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = await ping.SendPingAsync(hostOrAddress, PingTimeoutMs).ConfigureAwait(false);
                    return reply != null && reply.Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Describes <paramref name="computerName"/>'s shared disk folders as a compact summary
        /// string - share names, each annotated by <see cref="DescribeShare"/>.
        /// </summary>
        private static string DescribeShares(string computerName)
        {
            List<string> shareNames;
            try
            {
                shareNames = EnumerateDiskShares(computerName);
            }
            catch (Exception)
            {
                return "(unable to list shares)";
            }

            if (shareNames.Count == 0)
                return "(no shared folders found)";

            IEnumerable<string> descriptions = shareNames.Select(name => DescribeShare(computerName, name));
            return string.Join(", ", descriptions);
        }

        /// <summary>
        /// Describes a single share as <c>ShareName</c>, or <c>ShareName (N packages)</c> when at
        /// least one immediate subfolder of the share carries a <c>manifest.json</c>.
        /// <para>
        /// Only the first 50 top-level subfolders are inspected. Returns the bare share name if
        /// the share's contents cannot be read.
        /// </para>
        /// </summary>
        private static string DescribeShare(string computerName, string shareName)
        {
            string uncPath = @"\\" + computerName + @"\" + shareName;

            try
            {
                if (Directory.Exists(uncPath))
                {
                    // Take(50) bounds the file checks over a slow share: a share with 200
                    // subfolders reports at most 50 packages.
                    int packageCount = Directory.GetDirectories(uncPath)
                        .Take(50)
                        .Count(dir => File.Exists(Path.Combine(dir, ManifestFileName)));

                    if (packageCount > 0)
                    {
                        return shareName + " (" + packageCount + " package" + (packageCount == 1 ? "" : "s") + ")";
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to the unannotated share name below.
            }

            return shareName;
        }

        /// <summary>
        /// Enumerates the visible disk (<c>STYPE_DISKTREE</c>) shares exported by
        /// <paramref name="computerName"/> via <see cref="NetShareEnum"/> at level 1
        /// (<c>SHARE_INFO_1</c>). Returns an empty list if the call fails.
        /// </summary>
        private static List<string> EnumerateDiskShares(string computerName)
        {
            List<string> shareNames = new List<string>();

            IntPtr bufPtr;
            int entriesRead, totalEntries;
            int resumeHandle = 0;

            // prefMaxLen -1 asks for all entries in one buffer, so resumeHandle is never used for
            // a second call.
            int result = NetShareEnum(@"\\" + computerName, 1, out bufPtr, -1, out entriesRead, out totalEntries, ref resumeHandle);
            // Any nonzero status returns an empty list, which DescribeShares reports as no shared
            // folders rather than an error.
            if (result != 0 || bufPtr == IntPtr.Zero)
                return shareNames;

            try
            {
                IntPtr current = bufPtr;
                int structSize = Marshal.SizeOf(typeof(SHARE_INFO_1));

                for (int i = 0; i < entriesRead; i++)
                {
                    SHARE_INFO_1 share = (SHARE_INFO_1)Marshal.PtrToStructure(current, typeof(SHARE_INFO_1));

                    // Masking off the special bit first lets ADMIN$-style disk shares pass this
                    // test, so isHidden alone excludes them.
                    bool isDiskTree = (share.shi1_type & ~STYPE_SPECIAL) == STYPE_DISKTREE;
                    bool isHidden = (share.shi1_type & STYPE_SPECIAL) != 0
                        || (share.shi1_netname != null && share.shi1_netname.EndsWith("$", StringComparison.Ordinal));

                    if (isDiskTree && !isHidden && !string.IsNullOrEmpty(share.shi1_netname))
                    {
                        shareNames.Add(share.shi1_netname);
                    }

                    // Steps by the managed struct size, which matches the native SHARE_INFO_1
                    // layout because both are sequential with pointer-sized strings.
                    current = IntPtr.Add(current, structSize);
                }
            }
            finally
            {
                // The buffer is freed even if marshalling throws; the strings were copied into
                // managed memory before this point.
                NetApiBufferFree(bufPtr);
            }

            return shareNames;
        }

        /// <summary>
        /// Infers this workstation's own /24 subnet prefix (e.g. <c>192.168.1</c>) from its first
        /// operational, non-loopback, non-link-local IPv4 address. Returns <c>null</c> if none is
        /// found.
        /// </summary>
        internal static string GetLocalSubnetPrefix()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces are scanned in the order Windows returns them, so with several
                // adapters the first qualifying one picks the subnet.
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;

                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    if (IPAddress.IsLoopback(unicast.Address))
                        continue;

                    byte[] octets = unicast.Address.GetAddressBytes();

                    // Skip link-local APIPA (169.254.x.x).
                    if (octets[0] == 169 && octets[1] == 254)
                        continue;

                    return octets[0] + "." + octets[1] + "." + octets[2];
                }
            }

            return null;
        }
    }
}
