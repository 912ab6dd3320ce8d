using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.Lan;

namespace QuameTec.Infrastructure.Offline.Pairing
{
    /// <summary>
    /// Client side of pairing: finds a Master by asking each address of this PC's own /24 (or
    /// one typed host) for the Master's <see cref="PairingRoutes.Ping"/> route on the default and
    /// fallback ports, requests pairing, and fetches the Master's offline session with the token.
    /// </summary>
    public sealed class PairingDiscoveryService : IPairingDiscoveryService
    {
        private const int ProbeTimeoutMs = 1500;
        private const int SessionTimeoutMs = 15000;
        private const int MaxConcurrentProbes = 64;

        /// <summary>
        /// No client-wide timeout: each call cancels via its own token, and the default 100 s would
        /// cut off the 150 s pairing wait.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public async Task<IList<DiscoveredMasterDto>> DiscoverMastersAsync()
        {
            // The prefix holds three octets; hosts 1 to 254 skip the .0 and .255 addresses.
            string prefix = LanDiscoveryService.GetLocalSubnetPrefix();
            if (prefix == null)
            {
                return new List<DiscoveredMasterDto>();
            }

            // At most 64 probes at once; each tries two ports for up to 1.5 s, so a full scan is
            // about 4 rounds × 3 s = 12 s at worst.
            SemaphoreSlim throttle = new SemaphoreSlim(MaxConcurrentProbes);
            IEnumerable<Task<DiscoveredMasterDto>> probes = Enumerable.Range(1, 254).Select(async i =>
            {
                await throttle.WaitAsync().ConfigureAwait(false);
                try
                {
                    return await ProbeHostAsync(prefix + "." + i).ConfigureAwait(false);
                }
                finally
                {
                    throttle.Release();
                }
            });

            // ProbeHostAsync catches its own errors, so every slot is a result or null and WhenAll
            // does not throw.
            DiscoveredMasterDto[] found = await Task.WhenAll(probes).ConfigureAwait(false);
            return found.Where(m => m != null).ToList();
        }

        /// <summary>
        /// Returns null when no Master answers at the host on either port.
        /// </summary>
        public async Task<DiscoveredMasterDto> ProbeHostAsync(string hostOrIp)
        {
            string host = (hostOrIp ?? string.Empty).Trim();
            if (host.Length == 0) return null;

            foreach (int port in PairingRoutes.MasterPorts)
            {
                try
                {
                    string json = await SendAsync(HttpMethod.Get, PairingRoutes.Url(host, port, PairingRoutes.Ping), null, null, ProbeTimeoutMs).ConfigureAwait(false);
                    // A reply that is not JSON throws and counts as no Master on that port.
                    DiscoveredMasterDto master = new JavaScriptSerializer().Deserialize<DiscoveredMasterDto>(json);
                    if (master == null) continue;
                    // The address and port are where it answered, overriding anything in the
                    // reply.
                    master.IpAddress = host;
                    master.Port = port;
                    return master;
                }
                catch (Exception)
                {
                    // Nothing there, or not a Master: try the next port.
                }
            }
            return null;
        }

        /// <summary>
        /// Waits while the Master's operator accepts or rejects the request; connection errors
        /// are thrown to the caller.
        /// </summary>
        public async Task<PairingResultDto> RequestPairingAsync(DiscoveredMasterDto master, string clientId, string clientDeviceName, int commandPort)
        {
            if (master == null) throw new ArgumentNullException("master");

            string body = new JavaScriptSerializer().Serialize(new { ClientId = clientId, ClientDeviceName = clientDeviceName, CommandPort = commandPort });
            // Port 0, for a Master not found by probing, falls back to the default port.
            int port = master.Port > 0 ? master.Port : PairingRoutes.DefaultPort;
            // 2 min + 30 s = 150000 ms, longer than the Master holds the request, so its answer
            // arrives before the client gives up.
            int timeoutMs = (int)PairingRoutes.PairingAnswerTimeout.TotalMilliseconds + 30000;
            string json = await SendAsync(HttpMethod.Post, PairingRoutes.Url(master.IpAddress, port, PairingRoutes.PairRequest), null, body, timeoutMs).ConfigureAwait(false);
            return new JavaScriptSerializer().Deserialize<PairingResultDto>(json);
        }

        /// <summary>
        /// Never throws: an unreachable or refusing Master gives a result with IsSuccess false.
        /// </summary>
        public async Task<AuthResultDto> FetchMasterSessionAsync(PairingConfigurationDto config, string token)
        {
            try
            {
                int port = config.Port > 0 ? config.Port : PairingRoutes.DefaultPort;
                string json = await SendAsync(HttpMethod.Get, PairingRoutes.Url(config.MasterIpAddress, port, PairingRoutes.Session), token, null, SessionTimeoutMs).ConfigureAwait(false);
                return new JavaScriptSerializer().Deserialize<AuthResultDto>(json);
            }
            catch (Exception ex)
            {
                PairingDiagnosticsLog.Log("FetchMasterSession failed: " + ex.Message);
                return new AuthResultDto { IsSuccess = false, Message = ex.Message };
            }
        }

        private static async Task<string> SendAsync(HttpMethod method, string url, string token, string jsonBody, int timeoutMs)
        {
            // SendAsync buffers the whole body by default, so this token bounds the full response,
            // not just the headers.
            using (CancellationTokenSource timeout = new CancellationTokenSource(timeoutMs))
            using (HttpRequestMessage request = new HttpRequestMessage(method, url))
            {
                // The token header goes only on session calls; ping and pair-request send none.
                if (token != null) request.Headers.Add(PairingRoutes.TokenHeader, token);
                if (jsonBody != null) request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                using (HttpResponseMessage response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false))
                {
                    // A non-2xx answer throws, so a refusing Master surfaces as an exception to
                    // the caller.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
