/*
 * Implements HttpMessageHandler by writing a raw HTTP/1.1 request over a TLS 1.2 connection it
 * opens itself, then parsing the raw reply into an HttpResponseMessage. SendAsync runs the
 * blocking SendCore on the thread pool. SendCore opens TCP directly or through a CONNECT tunnel on
 * the system proxy, completes the handshake with ValidatingTlsClient, writes the bytes from
 * BuildRequestBytes and reads the reply with ReadResponse. All response reading on the TLS stream
 * goes through one BufferedByteReader, so bytes buffered while reading headers are still there
 * when the body is read. Each request uses a new connection, and the server is asked to close it
 * afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace QuameTec.Infrastructure.Network
{
    /// <summary>
    /// Sends HTTPS requests over a BouncyCastle TLS connection instead of SChannel. The server
    /// certificate chain is checked against the system trust store and the request host name.
    /// </summary>
    public sealed class ManagedTlsHttpHandler : HttpMessageHandler
    {
        /// <summary>
        /// ISO-8859-1 maps each byte from 0 to 255 to exactly one char and back. Request heads and
        /// response lines therefore convert byte for byte.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token is passed to Task.Run and is also registered inside SendCore to dispose
            // the socket. That disposal is what interrupts a connect, handshake or read that is
            // already blocking.
            return Task.Run(() => SendCore(request, cancellationToken), cancellationToken);
        }

        private HttpResponseMessage SendCore(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri.Scheme != Uri.UriSchemeHttps)
                throw new NotSupportedException("ManagedTlsHttpHandler only supports https:// requests.");

            string host = request.RequestUri.Host;
            // The 443 fallback applies only when the Uri reports a non-positive port.
            int port = request.RequestUri.Port > 0 ? request.RequestUri.Port : 443;
            // The request is serialized before any connection is opened, so its content is read in
            // full even if connecting later fails.
            byte[] requestBytes = BuildRequestBytes(request, host);

            using (var tcp = new TcpClient())
            using (cancellationToken.Register(() => tcp.Dispose()))
            {
                var proxyUri = ResolveSystemProxy(request.RequestUri);
                if (proxyUri != null)
                {
                    ConnectThroughHttpProxy(tcp, proxyUri, host, port);
                }
                else
                {
                    tcp.Connect(host, port);
                }
                // Turning Nagle's algorithm off sends small TLS records, such as handshake
                // messages and a short request, without waiting to coalesce them.
                tcp.NoDelay = true;
                using (NetworkStream ns = tcp.GetStream())
                {
                    // A new random source and crypto provider are made for each connection.
                    var crypto = new BcTlsCrypto(new SecureRandom());
                    var client = new ValidatingTlsClient(crypto, host);
                    var protocol = new TlsClientProtocol(ns);
                    // Connect performs the whole handshake as a blocking call. A rejection from
                    // ValidatingAuthentication surfaces here as a thrown TlsFatalAlert, before any
                    // request bytes are sent.
                    protocol.Connect(client);

                    Stream tlsStream = protocol.Stream;
                    tlsStream.Write(requestBytes, 0, requestBytes.Length);
                    tlsStream.Flush();

                    // The whole response is read into memory while the streams are still open.
                    // Leaving the using blocks disposes them and closes the connection.
                    return ReadResponse(tlsStream, request);
                }
            }
        }

        // Reads the system proxy (WebRequest.GetSystemWebProxy) and returns its proxy Uri, or null when
        // there is no proxy / the proxy says the destination should bypass it.
        private static Uri ResolveSystemProxy(Uri targetUri)
        {
            try
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                if (proxy == null || proxy.IsBypassed(targetUri))
                    return null;
                Uri proxyUri = proxy.GetProxy(targetUri);
                // GetProxy returns the target itself when no proxy applies, so an equal Uri also
                // means a direct connection.
                return (proxyUri != null && proxyUri != targetUri) ? proxyUri : null;
            }
            catch
            {
                return null;
            }
        }

        // Establishes an HTTP CONNECT tunnel through proxyUri to the target host.
        // Throws IOException when the proxy does not answer with 200.
        private static void ConnectThroughHttpProxy(TcpClient tcp, Uri proxyUri, string targetHost, int targetPort)
        {
            tcp.Connect(proxyUri.Host, proxyUri.Port > 0 ? proxyUri.Port : 80);
            NetworkStream ns = tcp.GetStream();

            // Both the request line and the Host header name the target as host:port. For example,
            // host and 443 give "CONNECT host:443 HTTP/1.1".
            string connectRequest =
                "CONNECT " + targetHost + ":" + targetPort + " HTTP/1.1\r\n" +
                "Host: " + targetHost + ":" + targetPort + "\r\n" +
                "Proxy-Connection: keep-alive\r\n" +
                "\r\n";
            byte[] connectBytes = Latin1.GetBytes(connectRequest);
            ns.Write(connectBytes, 0, connectBytes.Length);
            ns.Flush();

            var reader = new BufferedByteReader(ns);
            string statusLine = reader.ReadLine();
            // The check looks for " 200" anywhere in the status line. "HTTP/1.1 200 Connection
            // established" passes, while a line such as "HTTP/1.1 407 Proxy Authentication
            // Required" throws.
            if (string.IsNullOrEmpty(statusLine) || statusLine.IndexOf(" 200", StringComparison.Ordinal) < 0)
            {
                throw new IOException("Proxy CONNECT to " + targetHost + ":" + targetPort +
                                      " via " + proxyUri + " failed: " + statusLine);
            }
            // Drain the rest of the proxy's response headers (up to the blank line) before
            // handing the tunnel back to TLS.
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
        }

        /// <summary>
        /// Produces the request head followed by the body in one array. For example, a GET of
        /// "/ping?x=1" starts "GET /ping?x=1 HTTP/1.1\r\nHost: host\r\nConnection: close\r\n".
        /// Connection: close lets ReadResponse read until the server closes when neither a length
        /// nor chunking is given. The Accept-Encoding value names only the encodings that
        /// DecodeContentEncoding can undo.
        /// </summary>
        private static byte[] BuildRequestBytes(HttpRequestMessage request, string host)
        {
            byte[] body = null;
            if (request.Content != null)
            {
                // The content is buffered whole so that its exact length can be written in
                // Content-Length.
                body = request.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }

            string path = request.RequestUri.PathAndQuery;
            var sb = new StringBuilder();
            sb.Append(request.Method.Method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
            // The Host header carries the host name without the port. Any Host header on the
            // request is skipped below, so only one is sent.
            sb.Append("Host: ").Append(host).Append("\r\n");
            sb.Append("Connection: close\r\n");
            sb.Append("Accept-Encoding: gzip, deflate\r\n");
            foreach (var kv in request.Headers)
            {
                if (string.Equals(kv.Key, "Host", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var v in kv.Value) sb.Append(kv.Key).Append(": ").Append(v).Append("\r\n");
            }
            if (request.Content != null)
            {
                foreach (var kv in request.Content.Headers)
                {
                    // Content-Length from the content headers is dropped and written again from
                    // the buffered body. A 12-byte body always sends Content-Length: 12, and
                    // content with no bytes sends 0.
                    if (string.Equals(kv.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var v in kv.Value) sb.Append(kv.Key).Append(": ").Append(v).Append("\r\n");
                }
                sb.Append("Content-Length: ").Append(body != null ? body.Length : 0).Append("\r\n");
            }
            sb.Append("\r\n");

            byte[] headerBytes = Latin1.GetBytes(sb.ToString());
            // Without a body, the head alone is sent. Otherwise head and body are copied into one
            // buffer so they go out in a single write.
            if (body == null || body.Length == 0) return headerBytes;
            byte[] all = new byte[headerBytes.Length + body.Length];
            Buffer.BlockCopy(headerBytes, 0, all, 0, headerBytes.Length);
            Buffer.BlockCopy(body, 0, all, headerBytes.Length, body.Length);
            return all;
        }

        private static HttpResponseMessage ReadResponse(Stream tlsStream, HttpRequestMessage request)
        {
            var reader = new BufferedByteReader(tlsStream);
            string statusLine = reader.ReadLine();
            if (string.IsNullOrEmpty(statusLine))
                throw new IOException("Empty response from server (connection closed before any data).");

            // The status line is split at its first two spaces. "HTTP/1.1 404 Not Found" gives
            // code "404" and reason "Not Found". "HTTP/1.1 204" has no second space, so the code
            // is the rest of the line and the reason is empty.
            int firstSpace = statusLine.IndexOf(' ');
            int secondSpace = statusLine.IndexOf(' ', firstSpace + 1);
            if (firstSpace < 0) throw new IOException("Malformed status line: " + statusLine);
            string codeStr = secondSpace > firstSpace
                ? statusLine.Substring(firstSpace + 1, secondSpace - firstSpace - 1)
                : statusLine.Substring(firstSpace + 1);
            string reason = secondSpace > firstSpace ? statusLine.Substring(secondSpace + 1) : string.Empty;
            // A code that is not numeric makes int.Parse throw, and the exception comes out of
            // SendAsync.
            HttpStatusCode statusCode = (HttpStatusCode)int.Parse(codeStr.Trim());

            var headerList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            string line;
            // Header lines are read up to the blank line. A line with no colon, or one that starts
            // with a colon, is ignored. Order and repeated names are kept.
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                headerList.Add(new System.Collections.Generic.KeyValuePair<string, string>(name, value));
            }

            long contentLength = -1;
            bool chunked = false;
            string contentEncoding = null;
            foreach (var kv in headerList)
            {
                if (string.Equals(kv.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    long.TryParse(kv.Value, out contentLength);
                else if (string.Equals(kv.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase) &&
                         kv.Value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                    chunked = true;
                else if (string.Equals(kv.Key, "Content-Encoding", StringComparison.OrdinalIgnoreCase))
                    contentEncoding = kv.Value;
            }

            byte[] body;
            // Framing is chosen in this order: chunked first, then Content-Length, otherwise read
            // until the server closes the connection.
            if (chunked)
            {
                body = ReadChunkedBody(reader);
            }
            else if (contentLength >= 0)
            {
                body = reader.ReadExact((int)contentLength);
            }
            else
            {
                body = reader.ReadToEnd();
            }

            // The body is decompressed before it is wrapped. Content-Length, Transfer-Encoding and
            // Content-Encoding are left off below because they describe the bytes on the wire, not
            // the decoded bytes the content now holds.
            byte[] decoded = DecodeContentEncoding(body, contentEncoding);
            var response = new HttpResponseMessage(statusCode)
            {
                ReasonPhrase = string.IsNullOrWhiteSpace(reason) ? null : reason,
                RequestMessage = request,
                Content = new ByteArrayContent(decoded)
            };

            foreach (var kv in headerList)
            {
                if (string.Equals(kv.Key, "Content-Length", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kv.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kv.Key, "Content-Encoding", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A header that response.Headers refuses, such as Content-Type, is added to the
                // content headers instead.
                if (!response.Headers.TryAddWithoutValidation(kv.Key, kv.Value))
                    response.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }

            return response;
        }

        private static byte[] ReadChunkedBody(BufferedByteReader reader)
        {
            using (var ms = new MemoryStream())
            {
                while (true)
                {
                    string sizeLine = reader.ReadLine();
                    // If the stream ends before the zero-size chunk, the bytes collected so far
                    // are returned.
                    if (sizeLine == null) break;
                    int semi = sizeLine.IndexOf(';');
                    // A size line is hex, optionally followed by ";extensions". For example,
                    // "1a;x=y" gives 26 bytes.
                    string hex = semi >= 0 ? sizeLine.Substring(0, semi) : sizeLine;
                    int chunkSize = Convert.ToInt32(hex.Trim(), 16);
                    // The zero-size chunk ends the body. Any trailer lines up to the blank line
                    // are read and discarded.
                    if (chunkSize == 0)
                    {
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        break;
                    }
                    byte[] chunk = reader.ReadExact(chunkSize);
                    ms.Write(chunk, 0, chunk.Length);
                    // Consumes the line break that follows each chunk's data.
                    reader.ReadLine();
                }
                return ms.ToArray();
            }
        }

        private static byte[] DecodeContentEncoding(byte[] raw, string contentEncoding)
        {
            // Empty bodies and encodings other than gzip or deflate are returned unchanged. Gzip
            // is tested first, so a value that names both is decoded as gzip.
            if (string.IsNullOrEmpty(contentEncoding) || raw.Length == 0) return raw;
            using (var src = new MemoryStream(raw))
            using (var dst = new MemoryStream())
            {
                Stream decoder = null;
                try
                {
                    if (contentEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
                        decoder = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress);
                    else if (contentEncoding.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) >= 0)
                        decoder = new System.IO.Compression.DeflateStream(src, System.IO.Compression.CompressionMode.Decompress);
                    else
                        return raw;
                    decoder.CopyTo(dst);
                    return dst.ToArray();
                }
                finally
                {
                    if (decoder != null) decoder.Dispose();
                }
            }
        }

        /// <summary>
        /// Restricts the handshake to TLS 1.2, sends the host name as SNI, and hands the server
        /// certificate to the checks below.
        /// </summary>
        private sealed class ValidatingTlsClient : DefaultTlsClient
        {
            private readonly string _serverName;

            public ValidatingTlsClient(BcTlsCrypto crypto, string serverName)
                : base(crypto)
            {
                _serverName = serverName;
            }

            public override ProtocolVersion[] GetProtocolVersions()
            {
                return new[] { ProtocolVersion.TLSv12 };
            }

            public override System.Collections.Generic.IDictionary<int, byte[]> GetClientExtensions()
            {
                // The base extensions are kept and server_name is added. A server hosting several
                // names then presents the certificate for this host.
                var extensions = base.GetClientExtensions() ?? new System.Collections.Generic.Dictionary<int, byte[]>();
                var serverNames = new System.Collections.Generic.List<ServerName>
                {
                    new ServerName(NameType.host_name, Encoding.ASCII.GetBytes(_serverName))
                };
                TlsExtensionsUtilities.AddServerNameExtensionClient(extensions, serverNames);
                return extensions;
            }

            public override TlsAuthentication GetAuthentication()
            {
                return new ValidatingAuthentication { ServerName = _serverName };
            }

            private sealed class ValidatingAuthentication : TlsAuthentication
            {
                internal string ServerName;

                public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
                {
                    var certs = serverCertificate?.Certificate;
                    if (certs == null || certs.IsEmpty)
                        throw new TlsFatalAlert(AlertDescription.bad_certificate);

                    // The first certificate is the server's own. The others are added only as
                    // extra intermediates, which the platform chain uses to reach a root in the
                    // system trust store.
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
                        // A chain that cannot be built ends the handshake with bad_certificate
                        // before the host name is checked.
                        if (!chain.Build(leaf))
                            throw new TlsFatalAlert(AlertDescription.bad_certificate);
                    }

                    // A chain that is valid but issued for another name ends the handshake with
                    // certificate_unknown.
                    if (!MatchesHost(leafBytes, ServerName))
                        throw new TlsFatalAlert(AlertDescription.certificate_unknown);
                }

                /// <summary>
                /// Only subject alternative names are compared, so a certificate without them, or
                /// an empty host, fails. A DNS wildcard covers exactly one label: "*.b.c" matches
                /// "a.b.c" because both compare ".b.c", but it does not match "b.c" or "x.a.b.c".
                /// </summary>
                private static bool MatchesHost(byte[] encoded, string host)
                {
                    var cert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(encoded);
                    var names = cert.GetSubjectAlternativeNames();
                    if (names == null || string.IsNullOrEmpty(host)) return false;
                    foreach (var entry in names)
                    {
                        int type = Convert.ToInt32(entry[0]);
                        string name = entry[1] as string;
                        // Each entry holds the GeneralName tag first and its value second. Entries
                        // whose value is not a string, or whose tag is neither DNS nor IP, are
                        // skipped, and IP entries must equal the host exactly.
                        if (name == null || (type != GeneralName.DnsName && type != GeneralName.IPAddress)) continue;
                        if (string.Equals(name, host, StringComparison.OrdinalIgnoreCase)) return true;
                        if (type == GeneralName.DnsName && name.StartsWith("*.", StringComparison.Ordinal))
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
                    // No client certificate is offered to the server.
                    return null;
                }
            }
        }

        /// <summary>
        /// Wraps a stream with one 8 KB buffer that serves line reads and block reads alike.
        /// ReadLine can stop in the middle of the buffer, and ReadExact or ReadToEnd then continue
        /// from the very next byte.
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

            public string ReadLine()
            {
                using (var ms = new MemoryStream())
                {
                    bool anyBytes = false;
                    int b;
                    while ((b = ReadByte()) >= 0)
                    {
                        anyBytes = true;
                        // A line ends at LF, and a CR just before it is dropped, so both CRLF and
                        // a bare LF work.
                        if (b == 10)
                        {
                            byte[] written = ms.ToArray();
                            int length = written.Length;
                            if (length > 0 && written[length - 1] == 13) length--;
                            return Latin1.GetString(written, 0, length);
                        }
                        ms.WriteByte((byte)b);
                    }
                    // At end of stream, a partial line is still returned, and null comes back only
                    // if no byte was read. Callers can therefore tell an empty line ("") from a
                    // closed stream.
                    return anyBytes ? Latin1.GetString(ms.ToArray()) : null;
                }
            }

            public byte[] ReadExact(int count)
            {
                byte[] buffer = new byte[count];
                int offset = 0;
                while (offset < count)
                {
                    int read = ReadInto(buffer, offset, count - offset);
                    // If the stream closes before count bytes arrive, the shorter array is
                    // returned instead of an exception. For example, 10 of 100 bytes gives a
                    // 10-byte array.
                    if (read <= 0) break;
                    offset += read;
                }
                return offset == count ? buffer : Trim(buffer, offset);
            }

            public byte[] ReadToEnd()
            {
                using (var ms = new MemoryStream())
                {
                    byte[] chunk = new byte[8192];
                    int read;
                    while ((read = ReadInto(chunk, 0, chunk.Length)) > 0)
                        ms.Write(chunk, 0, read);
                    return ms.ToArray();
                }
            }

            private int ReadByte()
            {
                if (_bufferPos >= _bufferLength)
                {
                    // The buffer is refilled from the stream, and a read of 0 marks end of stream.
                    _bufferLength = _stream.Read(_buffer, 0, _buffer.Length);
                    _bufferPos = 0;
                    if (_bufferLength <= 0) return -1;
                }
                return _buffer[_bufferPos++];
            }

            private int ReadInto(byte[] destination, int offset, int count)
            {
                // Buffered bytes are served first. Only when the buffer is empty does the read go
                // straight from the stream into the destination.
                if (_bufferPos < _bufferLength)
                {
                    int fromBuffer = Math.Min(count, _bufferLength - _bufferPos);
                    Buffer.BlockCopy(_buffer, _bufferPos, destination, offset, fromBuffer);
                    _bufferPos += fromBuffer;
                    return fromBuffer;
                }
                return _stream.Read(destination, offset, count);
            }

            private static byte[] Trim(byte[] array, int length)
            {
                if (length == array.Length) return array;
                byte[] trimmed = new byte[length];
                Buffer.BlockCopy(array, 0, trimmed, 0, length);
                return trimmed;
            }
        }
    }
}
