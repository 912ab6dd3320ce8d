using System.IO;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// AES-256 content encryption. Output format for Encrypt is [12-byte nonce][ciphertext]
    /// [16-byte auth tag] -- decrypted-but-unverified plaintext must NEVER be released
    /// to the UI, so CreateDecryptingStream defers the actual GCM tag check until the
    /// consumer finishes reading, and the caller is required to propagate that failure.
    /// </summary>
    public interface IEncryptionService
    {
        /// <summary>
        /// Writes the nonce first and the tag last, so the output is 28 bytes longer than the
        /// plaintext.
        /// </summary>
        void Encrypt(Stream plaintext, Stream ciphertextOutput, byte[] contentKey);
        /// <summary>
        /// A tag failure surfaces only near the end of the read, so the consumer must read the
        /// stream to the end and let that exception propagate.
        /// </summary>
        Stream CreateDecryptingStream(Stream ciphertextSource, byte[] contentKey);
    }
}
