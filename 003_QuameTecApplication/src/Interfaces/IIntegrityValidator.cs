/*
 * Hashing helpers: SHA-256 as hex for a stream or bytes, HMAC over bytes, and an equality check
 * for tags.
 */
using System.IO;

namespace QuameTec.Application.Interfaces
{
    public interface IIntegrityValidator
    {
        string ComputeSha256Hex(Stream data);
        string ComputeSha256Hex(byte[] data);
        byte[] ComputeHmac(byte[] key, byte[] data);
        bool TagsMatch(byte[] expected, byte[] actual);
    }
}
