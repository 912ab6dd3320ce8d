using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuameTec.Infrastructure.Offline.Interop
{
    /// <summary>
    /// Interoperability facade for the separate mobile companion app.
    ///
    /// Produces and consumes the legacy <c>AES-256-CBC</c> video/content envelope format
    /// used by the mobile companion:
    /// <list type="bullet">
    ///   <item><description>Key derivation: <c>SHA-256(UTF-8(passphrase))</c>, applied
    ///     directly as the 256-bit AES key.</description></item>
    ///   <item><description>File/byte layout: a random 16-byte IV is prepended to the ciphertext,
    ///     i.e. <c>[16-byte IV][AES-256-CBC(PKCS7) ciphertext]</c>.</description></item>
    /// </list>
    ///
    /// <para>This envelope format is weaker than the chunked, HMAC-verified offline pipeline
    /// (see <see cref="Security.EncryptionService"/> / <see cref="Security.KeyManager"/>) and
    /// must not be used in place of it. It exists only to byte-interoperate with the mobile
    /// companion's existing files; decrypted output should be re-sealed through the offline
    /// pipeline before being persisted anywhere.</para>
    /// </summary>
    public sealed class MobileVideoEncryptionInterop
    {
        /// <summary>The mobile companion's fixed transit passphrase.</summary>
        private const string DefaultPassphrase = "<MOBILE_VIDEO_PASSPHRASE>";

        /// <summary>Length of the 16-byte IV the mobile companion prepends in plain text to the ciphertext.</summary>
        private const int IvLengthBytes = 16;
        /// <summary>
        /// SHA-256 of the UTF-8 passphrase, used directly as the AES key. The same passphrase
        /// always yields the same 32-byte key, and the key is never rotated for the lifetime of the
        /// instance.
        /// </summary>
        private readonly byte[] _key;

        /// <summary>Uses the mobile companion's default passphrase - appropriate for reading the mobile companion's existing video files.</summary>
        public MobileVideoEncryptionInterop()
            : this(DefaultPassphrase)
        {
        }

        /// <summary>Uses an explicit passphrase, for a caller that needs to read content encrypted under a different secret.
        /// <para>
        /// <b>Warning:</b> the resulting ciphertext is only ever interoperable with another
        /// <see cref="MobileVideoEncryptionInterop"/> instance constructed with the exact same passphrase - the default
        /// constructor (<see cref="MobileVideoEncryptionInterop()"/>) must not be expected to be able to read bytes
        /// encrypted here under a custom secret.
        /// </para>
        /// </summary>
        public MobileVideoEncryptionInterop(string passphrase)
        {
            // Empty is rejected along with null, so the key is always the hash of at least one
            // character.
            if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("passphrase");

            using (var sha = SHA256.Create())
            {
                // The SHA-256 output is 32 bytes, which is what selects AES-256 when the array is
                // assigned to Aes.Key in CreateAes.
                _key = sha.ComputeHash(Encoding.UTF8.GetBytes(passphrase));
            }
        }

        /// <summary>
        /// Reads <paramref name="sourceFile"/> and writes <c>IV (16 bytes) || AES-256-CBC ciphertext</c> to
        /// <paramref name="destinationPath"/>.
        /// </summary>
        public FileInfo EncryptFile(string sourceFile, string destinationPath)
        {
            if (string.IsNullOrEmpty(sourceFile)) throw new ArgumentException("sourceFile");
            if (string.IsNullOrEmpty(destinationPath)) throw new ArgumentException("destinationPath");

            // The whole source file is held in memory twice, as plaintext and as envelope, so
            // memory use grows with file size.
            byte[] plaintext = File.ReadAllBytes(sourceFile);
            byte[] envelope = EncryptBytes(plaintext);
            // WriteAllBytes overwrites an existing destination file rather than appending to it.
            File.WriteAllBytes(destinationPath, envelope);

            return new FileInfo(destinationPath);
        }

        /// <summary>
        /// Decrypts a mobile-companion legacy video/content envelope file and returns the plaintext
        /// bytes in memory only.
        /// </summary>
        public byte[] DecryptFile(string encryptedFile)
        {
            if (string.IsNullOrEmpty(encryptedFile)) throw new ArgumentException("encryptedFile");

            return DecryptBytes(File.ReadAllBytes(encryptedFile));
        }

        /// <summary>Encrypts raw bytes into the mobile legacy envelope format (random 16-byte IV prepended as plain text).</summary>
        public byte[] EncryptBytes(byte[] plaintext)
        {
            if (plaintext == null) throw new ArgumentNullException("plaintext");

            // A fresh random IV is drawn for every call, so encrypting the same input twice never
            // produces the same bytes.
            byte[] iv = new byte[IvLengthBytes];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(iv);
            }

            using (Aes aes = CreateAes(iv))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] cipherBytes = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);

                // Envelope size is 16 plus the PKCS7-padded length. For example, 100 plaintext
                // bytes pad to 112, giving 128 bytes in total.
                byte[] output = new byte[IvLengthBytes + cipherBytes.Length];
                Buffer.BlockCopy(iv, 0, output, 0, IvLengthBytes);
                Buffer.BlockCopy(cipherBytes, 0, output, IvLengthBytes, cipherBytes.Length);

                return output;
            }
        }

        /// <summary>Decrypts raw bytes from the mobile legacy envelope format (expects the 16-byte IV prepended as plain text).</summary>
        public byte[] DecryptBytes(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            // A payload of exactly 16 bytes passes this check and leaves zero ciphertext bytes for
            // the decryptor.
            if (payload.Length < IvLengthBytes)
            {
                throw new CryptographicException("Encrypted payload is too short to contain a prepended IV.");
            }

            var iv = new byte[IvLengthBytes];
            Buffer.BlockCopy(payload, 0, iv, 0, IvLengthBytes);

            int cipherLength = payload.Length - IvLengthBytes;

            using (Aes aes = CreateAes(iv))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                // Decrypts in place from offset 16, so the IV never has to be stripped into a
                // separate buffer.
                return decryptor.TransformFinalBlock(payload, IvLengthBytes, cipherLength);
            }
        }

        /// <summary>
        /// Encrypts UTF-8 text and returns it as a Base64 string with the same
        /// "IV prepended" legacy layout.
        /// </summary>
        public string EncryptText(string plaintext)
        {
            if (plaintext == null) throw new ArgumentNullException("plaintext");

            return Convert.ToBase64String(EncryptBytes(Encoding.UTF8.GetBytes(plaintext)));
        }

        /// <summary>Inverse of <see cref="EncryptText"/>.</summary>
        public string DecryptText(string encryptedBase64)
        {
            // An empty string is rejected here. Malformed Base64 surfaces as a FormatException
            // from Convert.
            if (string.IsNullOrEmpty(encryptedBase64)) throw new ArgumentException("encryptedBase64");

            // Wrong-passphrase or corrupted input fails inside DecryptBytes, before any UTF-8
            // decoding happens.
            return Encoding.UTF8.GetString(DecryptBytes(Convert.FromBase64String(encryptedBase64)));
        }

        /// <summary>
        /// Builds the legacy AES-256-CBC configuration (CBC + PKCS7), since the legacy format
        /// is a single monolithic IV-prepended payload.
        /// </summary>
        private Aes CreateAes(byte[] iv)
        {
            // The caller owns the returned instance and disposes it through its using blocks.
            var aes = Aes.Create();
            aes.Key = _key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
