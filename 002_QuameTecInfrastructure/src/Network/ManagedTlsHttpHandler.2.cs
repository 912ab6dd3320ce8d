/*
 * Sends one HTTPS request over a raw TCP socket, optionally tunnelled through the system proxy
 * with CONNECT, and uses BouncyCastle for a TLS 1.2 handshake with certificate and host-name
 * checks. SendAsync moves the blocking work onto a thread-pool task and passes the cancellation
 * token through an AsyncLocal, so SendCore can close the socket when cancellation fires. SendCore
 * serialises the whole request up front, connects, runs the handshake through ValidatingTlsClient,
 * writes the bytes and hands the TLS stream to ReadResponse. The proxy handshake and response
 * parsing both read through BufferedByteReader. Each call opens its own connection and returns a
 * fully buffered, decompressed body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace QuameTec.Infrastructure.Network
{
    /// <summary>
    /// An <see cref="HttpMessageHandler"/> that performs TLS with the pure-managed
    /// BouncyCastle protocol implementation instead of .NET's SChannel-based stack.
    ///
    /// Requests are written as HTTP/1.1 with "Connection: close". The system proxy
    /// is honoured through an HTTP CONNECT tunnel, and chunked as well as
    /// gzip/deflate-encoded responses are decoded.
    ///
    /// The server certificate chain is checked against the system trust store
    /// and the request host name.
    /// </summary>
    public sealed class ManagedTlsHttpHandler : HttpMessageHandler
    {
        /// <summary>
        /// Latin-1 maps each byte 0-255 to exactly one char and back, so header text and status
        /// lines round-trip byte for byte in both directions.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>
        /// Carries the caller's token into the Task.Run delegate, because SendCore takes no token
        /// parameter but must register a socket-closing callback on it.
        /// </summary>
        private static readonly AsyncLocal<CancellationToken> CallToken = new AsyncLocal<CancellationToken>();

        /// <summary>
        /// The token given to Task.Run only stops a task that has not started yet; once SendCore is
        /// running, cancellation works only through the registration on CallToken.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // Set inside the delegate so the value is visible to SendCore, which runs on the
                // same flow.
                CallToken.Value = cancellationToken;
                return SendCore(request);
            }, cancellationToken);
        }

        /// <summary>
        /// Steps run strictly in order: build the request bytes, connect directly or via proxy,
        /// handshake, write, read. Disposing the socket on cancellation makes any blocked connect,
        /// read or write throw, and that exception ends the task.
        /// </summary>
        private HttpResponseMessage SendCore(HttpRequestMessage request)
        {
            if (request.RequestUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new NotSupportedException(
                    "ManagedTlsHttpHandler only supports https:// requests.");
            }

            string host = request.RequestUri.Host;
            // For https with no explicit port Uri already reports 443; the fallback only covers a
            // non-positive value.
            int port = request.RequestUri.Port > 0 ? request.RequestUri.Port : 443;
            byte[] requestBytes = BuildRequestBytes(request, host);

            // The registration is disposed before the client at the end of the using block, so a
            // late cancellation cannot reach the socket after the request finishes.
            using (var tcp = new TcpClient())
            using (CallToken.Value.Register(() => tcp.Dispose()))
            {
                // Null means connect directly: no proxy configured, host bypassed, or proxy lookup
                // failed.
                Uri proxy = ResolveSystemProxy(request.RequestUri);
                if (proxy != null)
                {
                    ConnectThroughHttpProxy(tcp, proxy, host, port);
                }
                else
                {
                    tcp.Connect(host, port);
                }

                // Disabling Nagle lets the small handshake and request records go out immediately
                // instead of waiting to be coalesced.
                tcp.NoDelay = true;

                using (NetworkStream stream = tcp.GetStream())
                {
                    // Crypto, client and protocol objects are created per connection and never
                    // shared between calls.
                    var crypto = new BcTlsCrypto(new SecureRandom());
                    var client = new ValidatingTlsClient(crypto, host);
                    var protocol = new TlsClientProtocol(stream);
                    // Blocks for the whole handshake; the certificate checks in
                    // ValidatingAuthentication run inside it and abort the connection by throwing
                    // TlsFatalAlert.
                    protocol.Connect(client);

                    Stream tlsStream = protocol.Stream;
                    tlsStream.Write(requestBytes, 0, requestBytes.Length);
                    tlsStream.Flush();

                    // Because the request says Connection: close, a response without length or
                    // chunking ends when the server closes the stream.
                    return ReadResponse(tlsStream, request);
                }
            }
        }

        /// <summary>
        /// GetProxy hands back the target URI itself when no proxy applies, so that case is treated
        /// the same as a bypass. Any exception from proxy discovery falls back to a direct
        /// connection.
        /// </summary>
        private static Uri ResolveSystemProxy(Uri targetUri)
        {
            try
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                if (proxy == null || proxy.IsBypassed(targetUri))
                    return null;

                Uri proxyUri = proxy.GetProxy(targetUri);
                return (proxyUri != null && proxyUri != targetUri) ? proxyUri : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Leaves the TCP stream positioned at the first byte of the tunnel, so the TLS handshake
        /// that follows runs end-to-end with the target host. A proxy URI without a port falls back
        /// to 80.
        /// </summary>
        private static void ConnectThroughHttpProxy(TcpClient tcp, Uri proxyUri, string targetHost, int targetPort)
        {
            tcp.Connect(proxyUri.Host, proxyUri.Port > 0 ? proxyUri.Port : 80);

            NetworkStream proxyStream = tcp.GetStream();
            byte[] connect = Latin1.GetBytes(
                "CONNECT " + targetHost + ":" + targetPort + " HTTP/1.1\r\n" +
                "Host: " + targetHost + ":" + targetPort + "\r\n" +
                "Proxy-Connection: keep-alive\r\n" +
                "\r\n");
            proxyStream.Write(connect, 0, connect.Length);
            proxyStream.Flush();

            var reader = new BufferedByteReader(proxyStream);
            string statusLine = reader.ReadLine();
            // Example: "HTTP/1.1 200 Connection established" passes; "HTTP/1.1 407 Proxy
            // Authentication Required" throws with that status line in the message. A null line
            // (proxy closed the stream) also throws.
            if (string.IsNullOrEmpty(statusLine) || statusLine.IndexOf(" 200", StringComparison.Ordinal) < 0)
            {
                throw new IOException("Proxy CONNECT to " + targetHost + ":" + targetPort +
                    " via " + proxyUri + " failed: " + statusLine);
            }

            // Consume rest of the headers
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
        }

        /// <summary>
        /// Produces one contiguous buffer: request line, Host, fixed Connection and Accept-Encoding
        /// lines, caller headers, content headers, a recomputed Content-Length, a blank line, then
        /// the body. The content is read synchronously here, before any socket is opened.
        /// </summary>
        private static byte[] BuildRequestBytes(HttpRequestMessage request, string host)
        {
            byte[] bodyBytes = null;
            if (request.Content != null)
            {
                bodyBytes = request.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }

            string path = request.RequestUri.PathAndQuery;
            var sb = new StringBuilder();
            sb.Append(request.Method.Method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
            sb.Append("Host: ").Append(host).Append("\r\n");
            sb.Append("Connection: close\r\n");
            sb.Append("Accept-Encoding: gzip, deflate\r\n");

            foreach (var h in request.Headers)
            {
                // The Host line is always written from the URI above, so a caller-supplied Host is
                // dropped to avoid sending two.
                if (string.Equals(h.Key, "Host", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var v in h.Value) sb.Append(h.Key).Append(": ").Append(v).Append("\r\n");
            }
            if (request.Content != null)
            {
            foreach (var h in request.Content.Headers)
            {
                if (string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                continue;
                foreach (var v in h.Value) sb.Append(h.Key).Append(": ").Append(v).Append("\r\n");
            }
            // The length comes from the bytes actually read, replacing any Content-Length skipped
            // above. Example: a POST with a 5-byte body sends "Content-Length: 5"; content with no
            // bytes sends 0; a request without Content sends no Content-Length at all.
            sb.Append("Content-Length: ").Append(bodyBytes != null ? bodyBytes.Length : 0).Append("\r\n");
            }
            sb.Append("\r\n");
            byte[] headerBytes = Latin1.GetBytes(sb.ToString());
            // With no body the header bytes are returned as they are, avoiding a copy.
            if (bodyBytes == null || bodyBytes.Length == 0) return headerBytes;
            var full = new byte[headerBytes.Length + bodyBytes.Length];
            Buffer.BlockCopy(headerBytes, 0, full, 0, headerBytes.Length);
            Buffer.BlockCopy(bodyBytes, 0, full, headerBytes.Length, bodyBytes.Length);
            return full;
        }

        /// <summary>
        /// Parses the status line, the header block, then the body using chunked framing,
        /// Content-Length or read-to-close, and decodes gzip/deflate. Example: "HTTP/1.1 404 Not
        /// Found" gives firstSpace 8, secondSpace 12, code "404", reason "Not Found"; "HTTP/1.1
        /// 204" has no second space, so the code is the rest of the line and the reason is empty. A
        /// non-numeric code makes int.Parse throw.
        /// </summary>
        private static HttpResponseMessage ReadResponse(Stream tlsStream, HttpRequestMessage request)
        {
            var reader = new BufferedByteReader(tlsStream);
            string statusLine = reader.ReadLine();
            if (string.IsNullOrEmpty(statusLine))
                throw new IOException("Empty response from server (connection closed before any data).");

            int firstSpace = statusLine.IndexOf(' ');
            int secondSpace = statusLine.IndexOf(' ', firstSpace + 1);
            if (firstSpace < 0) throw new IOException("Malformed status line: " + statusLine);

            string statusCodeString = secondSpace > firstSpace
                ? statusLine.Substring(firstSpace + 1, secondSpace - firstSpace - 1)
                : statusLine.Substring(firstSpace + 1);
            string reason = secondSpace > firstSpace ? statusLine.Substring(secondSpace + 1) : string.Empty;
            HttpStatusCode statusCode = (HttpStatusCode)int.Parse(statusCodeString.Trim());

            var headers = new List<KeyValuePair<string, string>>();
            string line;
            // Stops at the blank line that ends the headers, or at end of stream. Lines with no
            // colon, or a colon at index 0, are skipped; repeated headers are all kept in order.
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim();
                string val = line.Substring(colon + 1).Trim();
                headers.Add(new KeyValuePair<string, string>(key, val));
            }

            long contentLength = -1;
            bool chunked = false;
            string contentEncoding = null;
            // A later Content-Length overwrites an earlier one; a value that fails to parse leaves
            // contentLength at 0, so no body bytes are read.
            foreach (var h in headers)
            {
                if (string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    long.TryParse(h.Value, out contentLength);
                else if (string.Equals(h.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                    && h.Value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                    chunked = true;
                else if (string.Equals(h.Key, "Content-Encoding", StringComparison.OrdinalIgnoreCase))
                    contentEncoding = h.Value;
            }

            byte[] body;
            // Chunked framing is checked first and wins over Content-Length; with neither present
            // the body runs until the connection closes.
            if (chunked)
            {
                body = ReadChunkedBody(reader);
            }
            else if (contentLength >= 0)
            {
                // ReadExact returns fewer bytes if the stream ends early instead of throwing.
                body = reader.ReadExact((int)contentLength);
            }
            else
            {
                body = reader.ReadToEnd();
            }

            byte[] decoded = DecodeContentEncoding(body, contentEncoding);

            // A blank reason phrase becomes null rather than an empty string.
            var message = new HttpResponseMessage(statusCode)
            {
                ReasonPhrase = string.IsNullOrWhiteSpace(reason) ? null : reason,
                RequestMessage = request,
                Content = new ByteArrayContent(decoded)
            };

            // The framing and encoding headers are dropped because the content now holds the
            // decoded, complete body, whose length ByteArrayContent reports itself. A header the
            // response collection refuses, such as Content-Type, is tried on the content headers
            // instead.
            foreach (var h in headers)
            {
                if (string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(h.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(h.Key, "Content-Encoding", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                {
                    message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }

            return message;
        }

        /// <summary>
        /// Each chunk is a hex size line, optionally followed by ";extension", then that many data
        /// bytes, then CRLF. Example: "1a;x=y" gives 26 data bytes. A zero size ends the body and
        /// any trailer lines are discarded; end of stream ends it with what was collected so far; a
        /// size that is not hex makes Convert throw.
        /// </summary>
        private static byte[] ReadChunkedBody(BufferedByteReader reader)
        {
            using (var result = new MemoryStream())
            {
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null) break;
                    int semi = line.IndexOf(';');
                    string sizeText = semi >= 0 ? line.Substring(0, semi) : line;
                    int chunkSize = Convert.ToInt32(sizeText.Trim(), 16);
                    if (chunkSize == 0)
                    {
                        // Trailing headers may follow; consume until empty line
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        break;
                    }
                    byte[] chunk = reader.ReadExact(chunkSize);
                    result.Write(chunk, 0, chunk.Length);
                    // The terminating CRLF after each chunk
                    reader.ReadLine();
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Applies at most one decoding layer. "gzip" is checked before "deflate" as a substring,
        /// so a value mentioning both is treated as gzip; any other encoding is returned unchanged.
        /// </summary>
        private static byte[] DecodeContentEncoding(byte[] raw, string contentEncoding)
        {
            if ((string.IsNullOrEmpty(contentEncoding) || raw.Length == 0))
                return raw;

            using (var input = new MemoryStream(raw))
            using (var decoded = new MemoryStream())
            {
                Stream decompressor = null;
                try
                {
                    if (contentEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
                        decompressor = new GZipStream(input, CompressionMode.Decompress);
                    else if (contentEncoding.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) >= 0)
                        decompressor = new DeflateStream(input, CompressionMode.Decompress);
                    else
                        return raw;

                    decompressor.CopyTo(decoded);
                    return decoded.ToArray();
                }
                finally
                {
                    // Disposing the decompressor also disposes the input stream it wraps; it is
                    // still null when the raw bytes were returned.
                    decompressor?.Dispose();
                }
            }
        }

        #region ValidatingTlsClient (BouncyCastle)

        /// <summary>
        /// BouncyCastle TLS 1.2 client that sends the target host name as SNI
        /// and checks the server certificate against the system trust store and host name.
        /// </summary>
        private sealed class ValidatingTlsClient : DefaultTlsClient
        {
            /// <summary>
            /// Host name sent as SNI and later matched against the server certificate.
            /// </summary>
            private readonly string _serverName;

            public ValidatingTlsClient(BcTlsCrypto crypto, string serverName) : base(crypto)
            {
                _serverName = serverName;
            }

            /// <summary>
            /// Only TLS 1.2 is offered, so a server that cannot negotiate it fails the handshake.
            /// </summary>
            public override ProtocolVersion[] GetProtocolVersions()
            {
                return new[] { ProtocolVersion.TLSv12 };
            }

            /// <summary>
            /// Adds the server_name extension with the host's ASCII bytes on top of BouncyCastle's
            /// default extensions, creating the dictionary if the base returns none.
            /// </summary>
            public override IDictionary<int, byte[]> GetClientExtensions()
            {
                IDictionary<int, byte[]> extensions = base.GetClientExtensions() ?? new Dictionary<int, byte[]>();
                var serverNames = new List<ServerName>
                {
                    new ServerName(NameType.host_name,
                        System.Text.Encoding.ASCII.GetBytes(_serverName))
                };
                TlsExtensionsUtilities.AddServerNameExtensionClient(extensions, serverNames);
                return extensions;
            }

            /// <summary>
            /// A new authentication object per call carries the host name into certificate
            /// checking.
            /// </summary>
            public override TlsAuthentication GetAuthentication()
            {
                return new ValidatingAuthentication { ServerName = _serverName };
            }

            private sealed class ValidatingAuthentication : TlsAuthentication
            {
                internal string ServerName;

                /// <summary>
                /// Requires a non-empty chain. The leaf (index 0) is rebuilt as a .NET certificate,
                /// the remaining certificates are offered as intermediates, and X509Chain must
                /// build to a root in the system store with revocation checking turned off. The
                /// host name is matched only after the chain builds. Any failure throws
                /// TlsFatalAlert, which aborts the handshake.
                /// </summary>
                public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
                {
                    var certs = serverCertificate?.Certificate;
                    if (certs == null || certs.IsEmpty)
                        throw new TlsFatalAlert(AlertDescription.bad_certificate);

                    byte[] leafBytes = certs.GetCertificateAt(0).GetEncoded();
                    using (var leaf = new System.Security.Cryptography.X509Certificates.X509Certificate2(leafBytes))
                    using (var chain = new System.Security.Cryptography.X509Certificates.X509Chain())
                    {
                        chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                        for (int i = 1; i < certs.Length; i++)
                        {
                            chain.ChainPolicy.ExtraStore.Add(
                                new System.Security.Cryptography.X509Certificates.X509Certificate2(certs.GetCertificateAt(i).GetEncoded()));
                        }
                        if (!chain.Build(leaf))
                            throw new TlsFatalAlert(AlertDescription.bad_certificate);
                    }

                    if (!MatchesHost(leafBytes, ServerName))
                        throw new TlsFatalAlert(AlertDescription.certificate_unknown);
                }

                /// <summary>
                /// Only subject alternative names are consulted, never the subject CN, so a
                /// certificate without them fails. Types 2 and 7 are DNS names and IP addresses. A
                /// wildcard "*.example.com" matches "api.example.com" by comparing ".example.com"
                /// with the host from its first dot, but not "example.com" or "a.b.example.com".
                /// </summary>
                private static bool MatchesHost(byte[] encoded, string host)
                {
                    var cert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(encoded);
                    var names = cert.GetSubjectAlternativeNames();
                    if (names == null || string.IsNullOrEmpty(host)) return false;
                    foreach (var entry in names)
                    {
                        // Each entry is a list whose first item is the name type and second the
                        // name value.
                        int type = Convert.ToInt32(entry[0]);
                        string name = entry[1] as string;
                        if (name == null || (type != 2 && type != 7)) continue;
                        if (string.Equals(name, host, StringComparison.OrdinalIgnoreCase)) return true;
                        if (type == 2 && name.StartsWith("*.", StringComparison.Ordinal))
                        {
                            int dot = host.IndexOf('.');
                            if (dot > 0 && string.Equals(name.Substring(1), host.Substring(dot), StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                    return false;
                }

                public TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
                {
                    // Returning null sends no client certificate if the server requests one.
                    return null;
                }
            }
        }

        #endregion

        #region BufferedByteReader

        /// <summary>
        /// Serves both text lines and raw body bytes from one 8 KB buffer, so body bytes pulled in
        /// while reading headers are not lost. Unread data is always the range from _bufferPos up
        /// to _bufferLength.
        /// </summary>
        private sealed class BufferedByteReader
        {
            private readonly Stream _stream;
            private readonly byte[] _buffer = new byte[8192];
            private int _bufferLength;
            private int _bufferPos;

            public BufferedByteReader(Stream stream)
            {
                _stream = stream;
            }

            /// <summary>
            /// Reads up to LF and strips one preceding CR: "abc\r\n" gives "abc", "\n" gives "".
            /// Returns null only when the stream ends before any byte; a final unterminated line is
            /// returned as is.
            /// </summary>
            public string ReadLine()
            {
                using (var line = new MemoryStream())
                {
                    bool sawByte = false;
                    int b;
                    while ((b = ReadByte()) >= 0)
                    {
                        sawByte = true;
                        if (b == 10)
                        {
                            byte[] raw = line.ToArray();
                            int n = raw.Length;
                            if (n > 0 && raw[n - 1] == 13) n--;
                            return Latin1.GetString(raw, 0, n);
                        }
                        line.WriteByte((byte)b);
                    }
                    return sawByte ? Latin1.GetString(line.ToArray()) : null;
                }
            }

            /// <summary>
            /// Loops because ReadInto may return fewer bytes than asked; if the stream ends first
            /// the result is trimmed to the bytes actually read. A count of 0 returns an empty
            /// array.
            /// </summary>
            public byte[] ReadExact(int count)
            {
                byte[] result = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = ReadInto(result, read, count - read);
                    if (n <= 0) break;
                    read += n;
                }
                return read == count ? result : Trim(result, read);
            }

            /// <summary>
            /// Drains buffered bytes first, then reads until the stream reports end.
            /// </summary>
            public byte[] ReadToEnd()
            {
                using (var ms = new MemoryStream())
                {
                    byte[] buf = new byte[8192];
                    int n;
                    while ((n = ReadInto(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Refills only when the buffer is exhausted; an end-of-stream read leaves the buffer
            /// empty and returns -1.
            /// </summary>
            private int ReadByte()
            {
                if (_bufferPos >= _bufferLength)
                {
                    _bufferLength = _stream.Read(_buffer, 0, _buffer.Length);
                    _bufferPos = 0;
                    if (_bufferLength <= 0) return -1;
                }
                return _buffer[_bufferPos++];
            }

            /// <summary>
            /// Returns only buffered bytes while any remain, even if fewer than count; once the
            /// buffer is empty it reads straight into the destination, bypassing the buffer.
            /// Callers loop for more.
            /// </summary>
            private int ReadInto(byte[] destination, int offset, int count)
            {
                if (_bufferPos < _bufferLength)
                {
                    int copy = Math.Min(count, _bufferLength - _bufferPos);
                    Buffer.BlockCopy(_buffer, _bufferPos, destination, offset, copy);
                    _bufferPos += copy;
                    return copy;
                }
                return _stream.Read(destination, offset, count);
            }

            /// <summary>
            /// Returns the same array when nothing needs cutting, otherwise copies the first length
            /// bytes.
            /// </summary>
            private static byte[] Trim(byte[] array, int length)
            {
                if (length == array.Length) return array;
                var trimmed = new byte[length];
                Buffer.BlockCopy(array, 0, trimmed, 0, length);
                return trimmed;
            }
        }

        #endregion
    }
}
