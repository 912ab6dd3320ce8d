using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QuameTec.Infrastructure.Offline.Pairing;

namespace QuameTec.Infrastructure.Offline.Playback
{
    /// <summary>
    /// Loopback-only HTTP server through which VLC reads decrypted offline content.
    ///
    /// Listens on 127.0.0.1 on a port the OS picks, from the moment <see cref="Shared"/> is first
    /// read. <see cref="Publish"/> makes a pool the active playback (<see cref="PlaybackRegistry"/>,
    /// which retires the previous one) and returns <c>http://127.0.0.1:{port}/{token}</c>; any other
    /// path gets 404. GET and HEAD honour a single byte range (<see cref="HttpRange"/>). Each request
    /// rents its own stream from the pool and returns it once its response is sent; a response stops
    /// early when its pool is unpublished or replaced. Responses close the connection.
    ///
    /// On Windows a connection is served only when <see cref="LoopbackClientProcess"/> finds it was
    /// opened by this process (LibVLC plays in-process), so no other local program can read the
    /// decrypted bytes. The TCP table it reads exists only on Windows, so elsewhere (Mono) the check
    /// is not made.
    /// </summary>
    public sealed class PlaybackLoopbackServer
    {
        private const int IoTimeoutMs = 30000;
        private const int MaxHeaderBytes = 16 * 1024;
        private const int CopyBufferSize = 64 * 1024;

        private static readonly object SharedLock = new object();
        private static PlaybackLoopbackServer _shared;

        private readonly PlaybackRegistry _registry = new PlaybackRegistry();
        private readonly TcpListener _listener;
        private readonly int _port;
        private readonly int _ownPid;

        private PlaybackLoopbackServer()
        {
            _ownPid = Process.GetCurrentProcess().Id;
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;

            var acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "PlaybackLoopbackServer" };
            acceptThread.Start();
        }

        /// <summary>The process-wide server; created, and its listener started, on first use.</summary>
        public static PlaybackLoopbackServer Shared
        {
            get
            {
                // Not Lazy: a listener that failed to start is tried again on the next use.
                lock (SharedLock)
                {
                    if (_shared == null) _shared = new PlaybackLoopbackServer();
                    return _shared;
                }
            }
        }

        /// <summary>
        /// Serves <paramref name="pool"/> under a fresh token URL and returns that URL. The server owns
        /// the pool from here on: it is disposed when replaced by the next Publish or by
        /// <see cref="Unpublish"/>.
        /// </summary>
        public Uri Publish(PlaybackStreamPool pool)
        {
            string token = _registry.Register(pool);
            return new Uri(string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/{1}", _port, token));
        }

        /// <summary>Stops serving the active pool and disposes it (idempotent).</summary>
        public void Unpublish()
        {
            _registry.Clear();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // A connection reset before it was accepted; keep listening.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }

                var worker = new Thread(() => Serve(client)) { IsBackground = true, Name = "PlaybackLoopbackServer request" };
                worker.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = IoTimeoutMs;
                    client.SendTimeout = IoTimeoutMs;
                    NetworkStream net = client.GetStream();

                    if (!IsOwnProcess((IPEndPoint)client.Client.RemoteEndPoint))
                    {
                        WriteHead(net, 403, "Forbidden", 0, null, false);
                        return;
                    }

                    string method, target, rangeHeader;
                    if (!ReadRequest(net, out method, out target, out rangeHeader))
                    {
                        WriteHead(net, 400, "Bad Request", 0, null, false);
                        return;
                    }

                    bool head = method == "HEAD";
                    if (method != "GET" && !head)
                    {
                        WriteHead(net, 405, "Method Not Allowed", 0, null, false);
                        return;
                    }

                    string token = TokenOf(target);
                    PlaybackStreamPool pool;
                    if (!_registry.TryGet(token, out pool))
                    {
                        WriteHead(net, 404, "Not Found", 0, null, false);
                        return;
                    }

                    ServePool(net, pool, token, rangeHeader, head);
                }
                catch (IOException) { /* the player closed the connection */ }
                catch (SocketException) { /* the player closed the connection */ }
                catch (ObjectDisposedException) { /* the pool was retired mid-request */ }
                catch (OperationCanceledException) { /* the pool was retired while waiting for a stream */ }
                catch (Exception ex)
                {
                    PairingDiagnosticsLog.Log("PlaybackLoopbackServer: serving a request failed: " + ex);
                }
            }
        }

        private void ServePool(NetworkStream net, PlaybackStreamPool pool, string token, string rangeHeader, bool head)
        {
            long length = pool.Length;
            RangeResult range = HttpRange.Parse(rangeHeader, length);
            if (!range.IsSatisfiable)
            {
                WriteHead(net, 416, "Range Not Satisfiable", 0, "bytes */" + length.ToString(CultureInfo.InvariantCulture), false);
                return;
            }

            long count = range.End - range.Start + 1;
            string contentRange = range.IsPartial
                ? string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", range.Start, range.End, length)
                : null;

            Stream source = pool.Rent(CancellationToken.None);
            try
            {
                source.Position = range.Start;
                WriteHead(net, range.IsPartial ? 206 : 200, range.IsPartial ? "Partial Content" : "OK", count, contentRange, true);
                if (head) return;

                byte[] buffer = new byte[CopyBufferSize];
                long remaining = count;
                while (remaining > 0 && IsActive(token, pool))
                {
                    int n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (n <= 0) break;
                    net.Write(buffer, 0, n);
                    remaining -= n;
                }
            }
            finally
            {
                pool.Return(source);
            }
        }

        private bool IsActive(string token, PlaybackStreamPool pool)
        {
            PlaybackStreamPool current;
            return _registry.TryGet(token, out current) && ReferenceEquals(current, pool);
        }

        private bool IsOwnProcess(IPEndPoint clientEndPoint)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return true;
            int? pid = LoopbackClientProcess.FindOwningPid(clientEndPoint, _port);
            return pid.HasValue && pid.Value == _ownPid;
        }

        /// <summary>"/{token}" or "/{token}?..." gives the token; anything else gives a value no
        /// registration matches.</summary>
        private static string TokenOf(string target)
        {
            if (target == null || !target.StartsWith("/", StringComparison.Ordinal)) return null;
            string path = target.Substring(1);
            int query = path.IndexOf('?');
            return query >= 0 ? path.Substring(0, query) : path;
        }

        /// <summary>
        /// Reads the request line and headers (up to the blank line). False when the connection ends
        /// first, the head is too large, or the request line is malformed.
        /// </summary>
        private static bool ReadRequest(Stream net, out string method, out string target, out string rangeHeader)
        {
            method = null;
            target = null;
            rangeHeader = null;

            var bytes = new MemoryStream();
            int matched = 0;
            while (matched < 4)
            {
                int b = net.ReadByte();
                if (b < 0 || bytes.Length >= MaxHeaderBytes) return false;
                bytes.WriteByte((byte)b);
                // Tracks the "\r\n\r\n" that ends the head.
                if (b == (matched % 2 == 0 ? '\r' : '\n')) matched++;
                else matched = b == '\r' ? 1 : 0;
            }

            string[] lines = Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3) return false;
            method = requestLine[0];
            target = requestLine[1];

            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0 && string.Equals(lines[i].Substring(0, colon).Trim(), "Range", StringComparison.OrdinalIgnoreCase))
                {
                    rangeHeader = lines[i].Substring(colon + 1).Trim();
                }
            }
            return true;
        }

        private static void WriteHead(Stream net, int status, string reason, long contentLength, string contentRange, bool withBody)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(reason).Append("\r\n");
            if (withBody) sb.Append("Content-Type: application/octet-stream\r\n");
            sb.Append("Accept-Ranges: bytes\r\n");
            sb.Append("Content-Length: ").Append(contentLength.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            if (contentRange != null) sb.Append("Content-Range: ").Append(contentRange).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append("Connection: close\r\n\r\n");

            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            net.Write(head, 0, head.Length);
        }
    }
}
