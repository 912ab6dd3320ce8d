/*
 * Encrypts a seeded random buffer once per test instance under a fresh random key, then reads it
 * back through the decrypting stream and the shared loopback HTTP server. The first test checks
 * full reads, backward seeks, reading at the end, and that a single flipped ciphertext bit fails
 * only the chunk that holds it. The second publishes a pool of decrypting streams and requests
 * byte ranges over HTTP. After Unpublish, the same URI answers 404 and the pool refuses rentals.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using QuameTec.Infrastructure.Offline.Playback;
using QuameTec.Infrastructure.Offline.Security;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>
    /// Offline playback as ShellViewModel and VlcPlayerHost wire it: EncryptionService's HREC envelope,
    /// read back through CreateDecryptingStream, served to the player by PlaybackLoopbackServer.
    /// </summary>
    public class OfflinePlaybackTests
    {
        /// <summary>
        /// Plaintext chunk size assumed by the offsets below; if the envelope's chunk size differs,
        /// SecondChunkOffset and the boundary reads test the wrong place.
        /// </summary>
        private const int Chunk = 1024 * 1024;
        // Header (29) plus one full chunk on disk: 1 MiB + one PKCS7 block + a 32-byte tag.
        private const int SecondChunkOffset = 29 + Chunk + 16 + 32;

        private readonly EncryptionService _encryption = new EncryptionService(new IntegrityValidator());
        /// <summary>
        /// 2 × 1048576 + 300000 = 2397152 bytes: two full chunks and a short third one, so the
        /// unpadded tail path is exercised.
        /// </summary>
        private readonly byte[] _plain = new byte[Chunk * 2 + 300000];
        private readonly byte[] _key = new byte[32];
        private readonly byte[] _cipher;

        public OfflinePlaybackTests()
        {
            // Seed 7 makes the plaintext repeatable between runs, while the key still changes
            // every run.
            new Random(7).NextBytes(_plain);
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(_key);
            using (var output = new MemoryStream())
            {
                _encryption.Encrypt(new MemoryStream(_plain), output, _key);
                _cipher = output.ToArray();
            }
        }

        private Stream OpenPlayback(byte[] cipher)
        {
            // The backing MemoryStream is read-only, and each call opens an independent stream
            // over the same ciphertext array.
            return _encryption.CreateDecryptingStream(new MemoryStream(cipher, false), _key);
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so this loops until count bytes arrive or Read
        /// returns 0. The assert fails if the stream ends early.
        /// </summary>
        private static byte[] ReadAt(Stream s, long position, int count)
        {
            s.Seek(position, SeekOrigin.Begin);
            var buffer = new byte[count];
            int total = 0, n;
            while (total < count && (n = s.Read(buffer, total, count - total)) > 0) total += n;
            Assert.Equal(count, total);
            return buffer;
        }

        private static byte[] Slice(byte[] data, long start, int count)
        {
            var result = new byte[count];
            Array.Copy(data, start, result, 0, count);
            return result;
        }

        [Fact]
        public void DecryptingStreamReadsSeeksAndRejectsATamperedChunk()
        {
            using (var stream = OpenPlayback(_cipher))
            {
                // Length reports the plaintext size, not the larger ciphertext size.
                Assert.Equal(_plain.Length, stream.Length);
                Assert.Equal(_plain, ReadAt(stream, 0, _plain.Length));
                // Backwards across the first chunk boundary, then the tail of the short last chunk.
                Assert.Equal(Slice(_plain, Chunk - 100, 300), ReadAt(stream, Chunk - 100, 300));
                // Offset 2397102 falls in the short third chunk.
                Assert.Equal(Slice(_plain, _plain.Length - 50, 50), ReadAt(stream, _plain.Length - 50, 50));
                // After the last byte has been read, Read returns 0 rather than throwing.
                Assert.Equal(0, stream.Read(new byte[10], 0, 10));
            }

            var tampered = (byte[])_cipher.Clone();
            // Flips one bit 1000 bytes into the second chunk's record, leaving the first chunk's
            // bytes intact.
            tampered[SecondChunkOffset + 1000] ^= 0x01;
            using (var stream = OpenPlayback(tampered))
            {
                // The first chunk still decrypts, so tags are checked per chunk as it is read, not
                // over the whole file on open.
                Assert.Equal(Slice(_plain, 0, 1000), ReadAt(stream, 0, 1000));
                // Position 1048586 lies in the second chunk, whose tag no longer matches.
                Assert.Throws<InvalidDataException>(() => ReadAt(stream, Chunk + 10, 10));
            }
        }

        /// <summary>
        /// Proxy is cleared so the loopback request goes direct. AddRange sends an inclusive Range
        /// header. HttpWebRequest throws WebException on 4xx/5xx, so the catch hands back that
        /// response and its status can be asserted.
        /// </summary>
        private static HttpWebResponse Get(Uri uri, long from, long to)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Proxy = null;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.AddRange(from, to);
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
        }

        [Fact]
        public void LoopbackServerServesRangesOfThePublishedPlaybackOnly()
        {
            // The pool gets a factory for further streams plus one stream that is already open.
            var pool = new PlaybackStreamPool(() => OpenPlayback(_cipher), OpenPlayback(_cipher), 3);
            var server = PlaybackLoopbackServer.Shared;
            Uri uri = server.Publish(pool);
            try
            {
                Assert.Equal("127.0.0.1", uri.Host);

                // Range 1043576–1053576 straddles the first chunk boundary, so one response needs
                // two chunks decrypted.
                long from = Chunk - 5000, to = Chunk + 5000;
                using (var response = Get(uri, from, to))
                using (var body = new MemoryStream())
                {
                    Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                    // The total after the slash is the plaintext length, 2397152.
                    Assert.Equal("bytes " + from + "-" + to + "/" + _plain.Length, response.Headers["Content-Range"]);
                    response.GetResponseStream().CopyTo(body);
                    // Ranges are inclusive, so the expected body is to − from + 1 = 10001 bytes.
                    Assert.Equal(Slice(_plain, from, (int)(to - from + 1)), body.ToArray());
                }

                // Same host and port but a path that was never published, so the server must not
                // serve the published pool under it.
                var unknown = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/" + new string('0', 32));
                using (var response = Get(unknown, 0, 10))
                    Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);

                // A range starting at 2397152 is one past the last byte, 2397151.
                using (var response = Get(uri, _plain.Length, _plain.Length + 10))
                    Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, response.StatusCode);
            }
            finally
            {
                // Runs even when an assert fails, so the shared server never keeps this pool
                // published for later tests.
                server.Unpublish();
            }

            using (var response = Get(uri, 0, 10))
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            // Unpublish also disposes the pool, so renting afterwards throws.
            Assert.Throws<ObjectDisposedException>(() => pool.Rent(System.Threading.CancellationToken.None));
        }
    }
}
