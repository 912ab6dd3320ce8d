using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.Security
{
    /// <summary>
    /// SHA-256 + HMAC-SHA256 integrity primitives for the offline encryption pipeline.
    /// Deliberately verification-agnostic: this class only computes digests/MACs and
    /// compares tag byte arrays - it never decides what a failure means (tampered
    /// content vs. wrong key vs. truncated/corrupt envelope is decided by the caller,
    /// e.g. <see cref="Playback.DecryptingStream"/>).
    /// </summary>
    public sealed class IntegrityValidator : IIntegrityValidator
    {
        /// <summary>Streams <paramref name="data"/> through SHA-256 and returns the lowercase hex digest.</summary>
        public string ComputeSha256Hex(Stream data)
        {
            // The digest covers the stream from its current position to the end.
            if (data == null) throw new ArgumentNullException("data");

            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                return ToHex(hash);
            }
        }

        /// <summary>Computes the lowercase hex SHA-256 digest of a byte array.</summary>
        public string ComputeSha256Hex(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");

            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                return ToHex(hash);
            }
        }

        /// <summary>Computes HMAC-SHA256 of <paramref name="data"/> under <paramref name="key"/> (raw 32-byte tag).</summary>
        public byte[] ComputeHmac(byte[] key, byte[] data)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (data == null) throw new ArgumentNullException("data");

            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }
        }

        /// <summary>
        /// Constant-time equality compare of two MAC tags - accumulates XOR differences across
        /// the full length before deciding, so a mismatched chunk is NOT distinguishable early
        /// from a matching one via execution time.
        /// </summary>
        public bool TagsMatch(byte[] expected, byte[] actual)
        {
            // Null is treated as a mismatch rather than an error, so callers only need to branch
            // on false.
            if (expected == null || actual == null) return false;
            // Returning early on a length difference leaks only the length, which is fixed at 32
            // bytes for HMAC-SHA256 tags.
            if (expected.Length != actual.Length) return false;

            int diff = 0;
            for (int i = 0; i < expected.Length; i++)
            {
                // OR-ing every XOR difference means the loop always runs the full length, whatever
                // the bytes.
                diff |= expected[i] ^ actual[i];
            }
            return diff == 0;
        }

        private static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // "x2" gives two lowercase hex digits per byte, so a SHA-256 digest is always 64
                // characters.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
