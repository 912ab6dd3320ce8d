using System;
using System.IO;
using System.Security.Cryptography;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.Playback;

namespace QuameTec.Infrastructure.Offline.Security
{
    /// <summary>
    /// Shared on-disk/wire format constants and byte-level helpers for offline encrypted
    /// envelopes (pure .NET Framework - no third-party crypto). Factored out of
    /// <see cref="EncryptionService"/> so <see cref="Playback.DecryptingStream"/> parses
    /// the exact same layout rather than duplicating it.
    ///
    /// Layout:
    /// <code>
    /// [ magic "HREC" (4) | formatVersion (1) | baseIv (16) | plaintextLength (8 LE) ]   // HEADER
    /// then, per 1 MiB plaintext chunk i (0..numChunks-1):
    ///     [ cipherChunk (16-byte-aligned AES-CBC/PKCS7 ciphertext, length = ComputeCipherLen(plainLen)) ]
    ///     [ chunkTag (32)  =  HMAC-SHA256(integrityKey, BE64(chunkIndex) || chunkIv || cipherChunk) ]
    /// </code>
    /// Two independent sub-keys are derived from the single offline content key via
    /// HMAC-SHA256 labels (encryption key vs. integrity key) so AES-CBC chunk
    /// encryption and HMAC integrity never share the same raw key material.
    /// </summary>
    internal static class OfflineEnvelopeFormat
    {
        /// <summary>ASCII magic bytes "HREC" written at offset 0 of every offline encrypted file.</summary>
        internal static readonly byte[] Magic = { 0x48, 0x52, 0x45, 0x43 };

        /// <summary>
        /// ReadHeader rejects any other version byte, so changing this value makes existing files
        /// unreadable.
        /// </summary>
        internal const byte FormatVersion = 1;

        /// <summary>
        /// Every chunk except the last holds exactly this many plaintext bytes. Changing it changes
        /// chunk boundaries and breaks files already written.
        /// </summary>
        internal const int ChunkPlainSize = 1024 * 1024; // 1 MiB

        internal const int TagSize = 32; // HMAC-SHA256 output bytes

        /// <summary>Bytes occupied by the header: magic(4) + version(1) + baseIv(16) + plainLen(8).</summary>
        internal const int HeaderSize = 4 + 1 + 16 + 8;

        /// <summary>
        /// Each label yields a distinct sub-key from the same content key. Changing either label
        /// makes existing envelopes fail to decrypt or verify.
        /// </summary>
        private const string EncKeyLabel = "QuameTec-Offline-EncKey-v1";
        private const string MacKeyLabel = "QuameTec-Offline-MacKey-v1";

        /// <summary>Throws if <paramref name="contentKey"/> is not exactly 32 bytes (256-bit AES).</summary>
        internal static void ValidateContentKey(byte[] contentKey)
        {
            // TagSize is reused here only because the AES-256 key length is also 32 bytes.
            if (contentKey == null || contentKey.Length != TagSize)
            {
                throw new ArgumentException("Content key must be 256 bits (32 bytes).", "contentKey");
            }
        }

        internal static byte[] DeriveEncKey(byte[] contentKey)
        {
            return DeriveSubKey(contentKey, EncKeyLabel);
        }

        internal static byte[] DeriveMacKey(byte[] contentKey)
        {
            return DeriveSubKey(contentKey, MacKeyLabel);
        }

        private static byte[] DeriveSubKey(byte[] contentKey, string label)
        {
            using (var hmac = new HMACSHA256(contentKey))
            {
                return hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(label));
            }
        }

        /// <summary>
        /// Derives <paramref name="chunkIndex"/>'s AES-CBC IV by XORing the chunk's index
        /// (big-endian, 8 bytes) into the low 8 bytes of the shared base IV.
        /// </summary>
        internal static byte[] DeriveChunkIv(byte[] baseIv, int chunkIndex)
        {
            // The clone protects the shared base IV from the XOR below, because every chunk
            // derives its IV from it.
            byte[] iv = (byte[])baseIv.Clone();
            byte[] indexBytes = BitConverter.GetBytes((long)chunkIndex);

            // Reverse to big-endian so the XOR operand ordering is portable regardless
            // of host endianness.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(indexBytes);
            }

            // Only bytes 8 to 15 change. For example, chunk 1 flips the lowest bit of byte 15, and
            // chunk 0 uses the base IV unchanged.
            for (int i = 0; i < 8; i++)
            {
                iv[8 + i] ^= indexBytes[i];
            }

            return iv;
        }

        /// <summary>
        /// Ciphertext length of an AES-CBC/PKCS7-encrypted <paramref name="plainLen"/>-byte
        /// buffer: PKCS7 always pads to a multiple of 16 and ALWAYS appends at least one
        /// whole block, even for an already-aligned input.
        /// </summary>
        internal static int ComputeCipherLen(int plainLen)
        {
            // Examples: 0 or 15 bytes become 16, 16 bytes become 32, and a full 1,048,576-byte
            // chunk becomes 1,048,592.
            return ((plainLen / 16) + 1) * 16;
        }

        /// <summary>Number of 1 MiB chunks needed to hold <paramref name="plaintextLength"/> bytes (an empty plaintext still occupies one, empty, chunk).</summary>
        internal static int ComputeChunkCount(long plaintextLength)
        {
            // Zero length still yields one chunk, so an empty plaintext is written as one 16-byte
            // padding block plus its tag.
            if (plaintextLength == 0) return 1;
            // Example: 2,500,000 bytes need 3 chunks.
            return (int)Math.Ceiling(plaintextLength / (double)ChunkPlainSize);
        }

        /// <summary>Plaintext byte count of chunk <paramref name="chunkIndex"/> - always <see cref="ChunkPlainSize"/> except possibly the final chunk.</summary>
        internal static int ComputeChunkPlainLen(long plaintextLength, int chunkIndex, int numChunks)
        {
            if (chunkIndex < numChunks - 1)
            {
                return ChunkPlainSize;
            }
            long lastOffset = (long)(numChunks - 1) * ChunkPlainSize;
            // Continuing the example, the last chunk is 2,500,000 minus 2,097,152, which is
            // 402,848 bytes.
            return (int)(plaintextLength - lastOffset);
        }

        /// <summary>
        /// Computes chunk <paramref name="chunkIndex"/>'s integrity tag - an HMAC-SHA256 over
        /// the chunk's index, its derived IV, AND its ciphertext - so a swapped, reordered,
        /// or truncated chunk cannot verify in another chunk's position.
        /// </summary>
        internal static byte[] ComputeChunkTag(byte[] macKey, int chunkIndex, byte[] chunkIv, byte[] cipherChunk)
        {
            // The index is hashed as the same big-endian 8 bytes used for the IV, and it must stay
            // in the order index, IV, ciphertext to match verification.
            byte[] indexBytes = BitConverter.GetBytes((long)chunkIndex);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(indexBytes);
            }

            using (var hmac = new HMACSHA256(macKey))
            {
                hmac.TransformBlock(indexBytes, 0, indexBytes.Length, null, 0);
                hmac.TransformBlock(chunkIv, 0, chunkIv.Length, null, 0);
                hmac.TransformFinalBlock(cipherChunk, 0, cipherChunk.Length);
                // Hash is only valid after TransformFinalBlock, which is why the ciphertext goes
                // last.
                return hmac.Hash;
            }
        }

        /// <summary>Encrypts one plaintext chunk under <paramref name="encKey"/>/<paramref name="chunkIv"/> using AES-CBC with PKCS7 padding (enforced explicitly - never left as an implicit default).</summary>
        internal static byte[] EncryptChunk(byte[] plainBuffer, int plainLen, byte[] encKey, byte[] chunkIv)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = chunkIv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    return encryptor.TransformFinalBlock(plainBuffer, 0, plainLen);
                }
            }
        }

        /// <summary>Decrypts one ciphertext chunk under <paramref name="encKey"/>/<paramref name="chunkIv"/> using AES-CBC with PKCS7 padding (enforced explicitly - never left as an implicit default).</summary>
        internal static byte[] DecryptChunk(byte[] cipherBuffer, byte[] encKey, byte[] chunkIv)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = chunkIv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    try
                    {
                        return decryptor.TransformFinalBlock(cipherBuffer, 0, cipherBuffer.Length);
                    }
                    catch (CryptographicException ex)
                    {
                        // Padding failures are rewrapped so that a wrong key and corrupt content
                        // surface with one message. The inner exception is kept.
                        throw new CryptographicException(
                            "Chunk failed to decrypt (invalid padding) - content is corrupt or the wrong key was used.",
                            ex);
                    }
                }
            }
        }

        /// <summary>Writes the fixed-size offline envelope header.</summary>
        internal static void WriteHeader(Stream output, byte[] baseIv, long plaintextLength)
        {
            output.Write(Magic, 0, Magic.Length);
            output.WriteByte(FormatVersion);
            output.Write(baseIv, 0, 16);

            // BitConverter writes in host byte order. ReadHeader reads it with the same call, so
            // both sides agree on the same host.
            byte[] lenBytes = BitConverter.GetBytes(plaintextLength);
            output.Write(lenBytes, 0, 8);
        }

        /// <summary>Reads and validates the fixed-size offline envelope header, returning the recorded base IV and plaintext length.</summary>
        internal static void ReadHeader(Stream source, out byte[] baseIv, out long plaintextLength)
        {
            byte[] magic = new byte[4];
            ReadExact(source, magic, 4);
            for (int i = 0; i < 4; i++)
            {
                if (magic[i] != Magic[i])
                {
                    throw new InvalidDataException("Not a valid QuameTec offline content envelope (bad magic header).");
                }
            }

            // ReadByte returns -1 at end of stream, so a file truncated right after the magic
            // fails as an unsupported version rather than as EndOfStream.
            int version = source.ReadByte();
            if (version != FormatVersion)
            {
                throw new InvalidDataException(string.Format("Unsupported offline envelope format version: {0}.", version));
            }

            baseIv = new byte[16];
            ReadExact(source, baseIv, 16);

            byte[] lenBytes = new byte[8];
            ReadExact(source, lenBytes, 8);
            plaintextLength = BitConverter.ToInt64(lenBytes, 0);
            // A negative value is rejected here so that the chunk-count and chunk-length
            // arithmetic never sees it.
            if (plaintextLength < 0)
            {
                throw new InvalidDataException("Corrupt offline envelope: negative plaintext length.");
            }
        }

        /// <summary>Reads exactly <paramref name="count"/> bytes or throws if the stream ends early (truncated envelope).</summary>
        internal static void ReadExact(Stream source, byte[] buffer, int count)
        {
            int totalRead = 0;
            // Stream.Read may return fewer bytes than requested, so it loops until the count is
            // met. A return of 0 means end of stream.
            while (totalRead < count)
            {
                int n = source.Read(buffer, totalRead, count - totalRead);
                if (n == 0)
                {
                    throw new EndOfStreamException("Unexpected end of encrypted stream - file is truncated or corrupt.");
                }
                totalRead += n;
            }
        }
    }

    /// <summary>
    /// Chunked AES-CBC encryption + HMAC-SHA256 integrity for offline-licensed
    /// learning content. See <see cref="OfflineEnvelopeFormat"/> for the on-disk layout.
    /// </summary>
    public sealed class EncryptionService : IEncryptionService
    {
        private readonly IIntegrityValidator _integrityValidator;

        /// <summary>Creates the service with the integrity validator used by the decrypting stream.</summary>
        public EncryptionService(IIntegrityValidator integrityValidator)
        {
            // The validator is only handed on to DecryptingStream and is not used by Encrypt
            // itself.
            if (integrityValidator == null) throw new ArgumentNullException("integrityValidator");
            _integrityValidator = integrityValidator;
        }

        /// <summary>
        /// Encrypts <paramref name="plaintext"/> into <paramref name="ciphertextOutput"/>
        /// using 1 MiB AES-CBC chunks with a per-chunk HMAC-SHA256 tag. Encrypts from
        /// the stream's CURRENT position to EOF only - bytes before <c>plaintext.Position</c>
        /// are deliberately excluded from the envelope.
        /// </summary>
        public void Encrypt(Stream plaintext, Stream ciphertextOutput, byte[] contentKey)
        {
            if (plaintext == null) throw new ArgumentNullException("plaintext");
            if (ciphertextOutput == null) throw new ArgumentNullException("ciphertextOutput");
            OfflineEnvelopeFormat.ValidateContentKey(contentKey);

            // Length and Position both require a seekable stream.
            if (!plaintext.CanSeek)
            {
                throw new ArgumentException("Plaintext source stream must support Length/Seek.", "plaintext");
            }

            // The length is fixed here and written to the header. If the source shrinks during the
            // loop, ReadExact throws. Growth beyond this length is not encrypted.
            long plaintextLength = plaintext.Length - plaintext.Position;

            byte[] baseIv = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(baseIv);
            }

            byte[] encKey = OfflineEnvelopeFormat.DeriveEncKey(contentKey);
            byte[] macKey = OfflineEnvelopeFormat.DeriveMacKey(contentKey);

            try
            {
                // The header is written before any chunk, so a failure part-way through leaves a
                // partial envelope in the output stream.
                OfflineEnvelopeFormat.WriteHeader(ciphertextOutput, baseIv, plaintextLength);

                int numChunks = OfflineEnvelopeFormat.ComputeChunkCount(plaintextLength);
                byte[] plainBuffer = new byte[OfflineEnvelopeFormat.ChunkPlainSize];

                try
                {
                    for (int i = 0; i < numChunks; i++)
                    {
                        int plainLen = OfflineEnvelopeFormat.ComputeChunkPlainLen(plaintextLength, i, numChunks);
                        OfflineEnvelopeFormat.ReadExact(plaintext, plainBuffer, plainLen);

                        // Each chunk gets its own IV and a tag bound to its index, so chunks
                        // cannot be reordered without failing verification.
                        byte[] chunkIv = OfflineEnvelopeFormat.DeriveChunkIv(baseIv, i);
                        byte[] cipherChunk = OfflineEnvelopeFormat.EncryptChunk(plainBuffer, plainLen, encKey, chunkIv);
                        byte[] tag = OfflineEnvelopeFormat.ComputeChunkTag(macKey, i, chunkIv, cipherChunk);

                        ciphertextOutput.Write(cipherChunk, 0, cipherChunk.Length);
                        ciphertextOutput.Write(tag, 0, tag.Length);
                    }
                }
                finally
                {
                    // Best-effort in-process hygiene - managed GC can copy/move this buffer
                    // beforehand, so this is NOT a hard guarantee against in-memory dumps.
                    Array.Clear(plainBuffer, 0, plainBuffer.Length);
                }
            }
            finally
            {
                // Only the derived sub-keys are cleared. The caller's contentKey array is left as
                // it was.
                Array.Clear(encKey, 0, encKey.Length);
                Array.Clear(macKey, 0, macKey.Length);
            }
        }

        /// <summary>
        /// Returns a <see cref="DecryptingStream"/> over <paramref name="ciphertextSource"/>
        /// rather than buffering the whole plaintext.
        /// </summary>
        public Stream CreateDecryptingStream(Stream ciphertextSource, byte[] contentKey)
        {
            if (ciphertextSource == null) throw new ArgumentNullException("ciphertextSource");
            OfflineEnvelopeFormat.ValidateContentKey(contentKey);

            // Seeking is required so that DecryptingStream can jump to the chunk containing a
            // requested position.
            if (!ciphertextSource.CanSeek)
            {
                throw new ArgumentException("Ciphertext source stream must support Seek.", "ciphertextSource");
            }

            return new DecryptingStream(ciphertextSource, contentKey, _integrityValidator);
        }
    }
}
