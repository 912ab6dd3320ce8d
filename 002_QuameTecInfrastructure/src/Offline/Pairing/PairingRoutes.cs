using System;
using System.Globalization;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace QuameTec.Infrastructure.Offline.Pairing
{
    /// <summary>
    /// The Master's pairing HTTP routes (<c>http://host:port/quametec/{route}</c>), ports and the
    /// commands it pushes to a paired client's command port; shared by
    /// <see cref="MasterHostingService"/>, <see cref="PairingDiscoveryService"/> and
    /// <see cref="PairedClientCommandListener"/>. The content routes are the ones
    /// PairedLanContentProvider calls.
    /// </summary>
    internal static class PairingRoutes
    {
        public const int DefaultPort = 51823;

        /// <summary>Used when the default port is taken; discovery probes both.</summary>
        public const int FallbackPort = 51824;

        public static readonly int[] MasterPorts = { DefaultPort, FallbackPort };

        /// <summary>
        /// The client's command listener asks for this port first, so the port the Master stored
        /// at pairing still holds after the client restarts.
        /// </summary>
        public const int ClientCommandPort = 51825;

        public const string BasePath = "/quametec/";
        public const string TokenHeader = "X-Quametec-Pair-Token";

        public const string Ping = "ping";
        public const string Status = "status";
        public const string Manifest = "manifest";
        public const string DevKey = "devkey";
        public const string Content = "content";
        public const string PairRequest = "pair-request";
        public const string Session = "session";

        public const string ForceDisconnectCommand = "FORCE_DISCONNECT";
        public const string MasterOfflineCommand = "MASTER_OFFLINE";

        /// <summary>How long the Master holds a pairing request open waiting for its operator.</summary>
        public static readonly TimeSpan PairingAnswerTimeout = TimeSpan.FromMinutes(2);

        public static string Url(string host, int port, string route)
        {
            return string.Format(CultureInfo.InvariantCulture, "http://{0}:{1}{2}{3}", host, port, BasePath, route);
        }

        /// <summary>Hands each accepted connection to <paramref name="handle"/> on its own task until the listener stops.</summary>
        public static async Task AcceptLoopAsync(TcpListener listener, Action<TcpClient> handle)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return; // stopped
                }

                Task.Run(() => handle(client));
            }
        }
    }
}
