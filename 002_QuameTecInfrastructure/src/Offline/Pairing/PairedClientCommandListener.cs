using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.Pairing
{
    /// <summary>
    /// Paired client's TCP listener for the Master's pushed commands. The Master connects to the
    /// port sent with the pairing request and writes one line: a command
    /// (<see cref="PairingRoutes.ForceDisconnectCommand"/> or
    /// <see cref="PairingRoutes.MasterOfflineCommand"/>), a space and a message for the user. The
    /// matching callback runs through the dispatcher invoker.
    /// </summary>
    public sealed class PairedClientCommandListener : IPairedClientCommandListener
    {
        private const int ReadTimeoutMs = 5000;

        private readonly Action<Action> _dispatcherInvoker;
        private readonly object _gate = new object();
        private TcpListener _listener;
        private Action<string> _onForceDisconnect;
        private Action<string> _onMasterOffline;

        public PairedClientCommandListener(Action<Action> dispatcherInvoker)
        {
            if (dispatcherInvoker == null) throw new ArgumentNullException("dispatcherInvoker");
            _dispatcherInvoker = dispatcherInvoker;
        }

        public bool IsRunning
        {
            get { return _listener != null; }
        }

        public int ActivePort { get; private set; }

        public int Start(Action<string> onForceDisconnect, Action<string> onMasterOffline)
        {
            lock (_gate)
            {
                _onForceDisconnect = onForceDisconnect;
                _onMasterOffline = onMasterOffline;
                // Callbacks are replaced even when already running, so a second Start swaps the
                // handlers and returns the same port.
                if (_listener != null) return ActivePort;

                // The fixed port comes first so the port sent at pairing stays valid after a
                // restart; port 0 lets the OS pick any free port.
                TcpListener listener = Bind(PairingRoutes.ClientCommandPort) ?? Bind(0);
                if (listener == null) throw new InvalidOperationException("No TCP port is free for the Master's commands.");

                _listener = listener;
                // With port 0 the real port is known only after Start, so it is read back from the
                // bound endpoint.
                ActivePort = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The accept loop ends once Stop stops the listener and the pending accept throws.
                Task.Run(() => PairingRoutes.AcceptLoopAsync(listener, Handle));
                return ActivePort;
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                if (_listener == null) return;
                _listener.Stop();
                _listener = null;
            }
        }

        private static TcpListener Bind(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                return listener;
            }
            catch (SocketException)
            {
                return null;
            }
        }

        private void Handle(TcpClient client)
        {
            try
            {
                string line;
                using (client)
                using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                {
                    // A connection that never sends a line fails its read after 5 s instead of
                    // holding the task.
                    client.ReceiveTimeout = ReadTimeoutMs;
                    line = reader.ReadLine();
                }
                // Null when the Master closes the connection without sending anything.
                if (string.IsNullOrEmpty(line)) return;

                int space = line.IndexOf(' ');
                string command = space < 0 ? line : line.Substring(0, space);
                // "MASTER_OFFLINE Shutting down" gives command "MASTER_OFFLINE" and message
                // "Shutting down"; a bare command gives a null message.
                string message = space < 0 ? null : line.Substring(space + 1);

                Action<string> handler = command == PairingRoutes.ForceDisconnectCommand ? _onForceDisconnect
                    : command == PairingRoutes.MasterOfflineCommand ? _onMasterOffline
                    : null;
                // Unknown commands are dropped without a log line.
                if (handler != null)
                {
                    _dispatcherInvoker(() => handler(message));
                }
            }
            catch (Exception ex)
            {
                // Nothing awaits this task, so failures are logged, not rethrown.
                PairingDiagnosticsLog.Log("Master command failed: " + ex.Message);
            }
        }
    }
}
