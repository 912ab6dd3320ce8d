using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuameTec.Infrastructure.Offline.Dev
{
    /// <summary>
    /// Light-weight, non-binary-searchable wrapping for the dev sidecar's content keys.
    ///
    /// The key is derived from a constant in this assembly via SHA-256 and the file
    /// content is AES-256-CBC encrypted with a random IV stored as the first 16 bytes
    /// of the file. There is *no* HMAC - this is an obfuscation layer, not a security
    /// boundary.
    /// </summary>
    internal static class DevContentKeyObfuscation
    {
        /// <summary>
        /// The derived AES key depends on every character of this constant; changing it makes every
        /// file written earlier undecryptable.
        /// </summary>
        private const string Secret = "<DEV_CONTENT_KEY_OBFUSCATION_SECRET>";

        /// <summary>
        /// SHA-256 always yields 32 bytes, which is exactly the AES-256 key length set below.
        /// </summary>
        private static byte[] DeriveKey()
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Secret));
            }
        }

        public static byte[] Encrypt(string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = DeriveKey();
                aes.GenerateIV();

                using (var encryptor = aes.CreateEncryptor())
                using (var ms = new MemoryStream())
                {
                    // The IV goes out first and unencrypted, because Decrypt reads the first 16
                    // bytes back as the IV.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        cs.Write(bytes, 0, bytes.Length);
                        // Flushing the final block writes the PKCS7 padding; without it the last
                        // partial block would be missing.
                        cs.FlushFinalBlock();
                    }
                    // Output length is 16 + ceil((n+1)/16)*16, so a 20-byte JSON string becomes 16
                    // + 32 = 48 bytes.
                    return ms.ToArray();
                }
            }
        }

        public static string Decrypt(byte[] fileBytes)
        {
            // A valid file is at least 32 bytes (IV plus one padded block), so 16 bytes or fewer
            // can never decrypt.
            if (fileBytes == null || fileBytes.Length <= 16)
            {
                throw new InvalidDataException("dev-content-keys file is too short to contain an IV + ciphertext.");
            }

            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = DeriveKey();
                var iv = new byte[16];
                Array.Copy(fileBytes, 0, iv, 0, 16);
                // The settings here must match Encrypt exactly, or padding removal fails with a
                // CryptographicException.
                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor())
                using (var ms = new MemoryStream(fileBytes, 16, fileBytes.Length - 16))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(cs, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
