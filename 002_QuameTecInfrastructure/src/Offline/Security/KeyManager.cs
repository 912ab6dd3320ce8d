using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.Security
{
    /// <summary>
    /// Device-identity generation, wrapping-key (KEK) derivation, and content-key wrapping
    /// for the offline encryption pipeline.
    ///
    /// Root of trust for the whole offline scheme:
    /// <list type="bullet">
    /// <item><description><c>deviceId</c> (16 random bytes, a GUID's bytes) + <c>deviceSecret</c> (32 random bytes) are generated ONCE per workstation on first use.</description></item>
    /// <item><description>The pair is stored as a Windows DPAPI-protected file (<see cref="ProtectedData"/>, <see cref="DataProtectionScope.LocalMachine"/>, with a fixed entropy constant), default path %ProgramData%\QuameTec\Offline\License\device.key.</description></item>
    /// <item><description>Every subsequent KEK derivation is keyed to that protected <c>deviceSecret</c> - so a content key wrapped for one machine cannot be unwrapped on another.</description></item>
    /// </list>
    ///
    /// No third-party crypto - every primitive used here
    /// (<see cref="ProtectedData"/>, <see cref="HMACSHA256"/>,
    /// <see cref="Aes"/>, <see cref="RandomNumberGenerator"/>) ships in .NET Framework.
    /// </summary>
    public sealed class KeyManager : IKeyManager
    {
        /// <summary>
        /// Protect and Unprotect must use this same entropy. Changing it makes every existing
        /// device.key unreadable.
        /// </summary>
        private static readonly byte[] DpapiEntropy =
            Encoding.UTF8.GetBytes("QuameTec.Offline.DeviceKey.v1");

        private const string WrapEncLabel = "QuameTec-Offline-WrapEnc-v1";
        private const string WrapMacLabel = "QuameTec-Offline-WrapMac-v1";

        private readonly IIntegrityValidator _integrityValidator;
        private readonly string _deviceKeyFilePath;
        /// <summary>
        /// The cached ID lets repeat calls skip the DPAPI read. DeriveKek does not use the cache
        /// and reads the file every time.
        /// </summary>
        private string _cachedDeviceId; // lazily initialized by GetOrCreateDeviceId()

        /// <summary>Uses the default device-key path: %ProgramData%\QuameTec\Offline\License\device.key.</summary>
        public KeyManager(IIntegrityValidator integrityValidator)
            : this(integrityValidator, DefaultDeviceKeyFilePath())
        {
        }

        /// <summary>Internal overload allowing the DPAPI key file to be redirected to another location, e.g. a temp directory.</summary>
        internal KeyManager(IIntegrityValidator integrityValidator, string deviceKeyFilePath)
        {
            if (integrityValidator == null) throw new ArgumentNullException("integrityValidator");
            if (string.IsNullOrEmpty(deviceKeyFilePath)) throw new ArgumentException("deviceKeyFilePath");

            _integrityValidator = integrityValidator;
            _deviceKeyFilePath = deviceKeyFilePath;
        }

        /// <summary>The DPAPI-protected device identity file's default location - a fixed, machine-wide path under ProgramData.</summary>
        internal static string DefaultDeviceKeyFilePath()
        {
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(programData, "QuameTec", "Offline", "License", "device.key");
        }

        /// <inheritdoc />
        public string GetOrCreateDeviceId()
        {
            if (_cachedDeviceId != null) return _cachedDeviceId;

            byte[] deviceId;
            byte[] deviceSecret;
            LoadOrCreateIdentity(out deviceId, out deviceSecret);

            // The GUID constructor reverses ToByteArray, so the ID string is stable across loads
            // of the same file.
            _cachedDeviceId = new Guid(deviceId).ToString("D");
            Array.Clear(deviceSecret, 0, deviceSecret.Length);
            return _cachedDeviceId;
        }

        /// <inheritdoc />
        public byte[] DeriveKek(string userId, string packageId)
        {
            if (userId == null) throw new ArgumentNullException("userId");
            if (packageId == null) throw new ArgumentNullException("packageId");

            byte[] deviceId;
            byte[] deviceSecret;
            // This can mint a new identity. If device.key is deleted, every KEK changes and
            // earlier wrapped keys can no longer be unwrapped.
            LoadOrCreateIdentity(out deviceId, out deviceSecret);

            try
            {
                // The KEK is HMAC-SHA256 over "userId|packageId" under the device secret, so it
                // differs per user, per package and per machine.
                byte[] data = Encoding.UTF8.GetBytes(userId + "|" + packageId);
                using (var hmac = new HMACSHA256(deviceSecret))
                {
                    return hmac.ComputeHash(data);
                }
            }
            finally
            {
                Array.Clear(deviceSecret, 0, deviceSecret.Length);
            }
        }

        /// <inheritdoc />
        public string WrapContentKey(byte[] rawContentKey, byte[] kek)
        {
            if (rawContentKey == null) throw new ArgumentNullException("rawContentKey");
            if (kek == null) throw new ArgumentNullException("kek");

            byte[] wrapIv = GenerateRandomKey(16);

            byte[] wrapEncKey = DeriveSubKey(kek, WrapEncLabel);
            byte[] wrapMacKey = DeriveSubKey(kek, WrapMacLabel);

            try
            {
                // The wrap output is IV, then ciphertext, then tag. A 32-byte content key pads to
                // 48 bytes, making a 96-byte payload that is 128 Base64 characters.
                byte[] cipherBytes = OfflineEnvelopeFormat.EncryptChunk(
                    rawContentKey, rawContentKey.Length, wrapEncKey, wrapIv);

                // The tag covers both the IV and the ciphertext, so altering either one fails
                // verification on unwrap.
                byte[] tag = _integrityValidator.ComputeHmac(wrapMacKey, Concat(wrapIv, cipherBytes));

                byte[] payload = Concat(wrapIv, cipherBytes, tag);
                return Convert.ToBase64String(payload);
            }
            finally
            {
                Array.Clear(wrapEncKey, 0, wrapEncKey.Length);
                Array.Clear(wrapMacKey, 0, wrapMacKey.Length);
            }
        }

        /// <inheritdoc />
        public byte[] UnwrapContentKey(string wrappedContentKey, byte[] kek)
        {
            if (string.IsNullOrEmpty(wrappedContentKey)) throw new ArgumentException("wrappedContentKey");
            if (kek == null) throw new ArgumentNullException("kek");

            byte[] payload = Convert.FromBase64String(wrappedContentKey);
            // The minimum of 64 bytes is the IV, one cipher block and the tag. Anything shorter
            // cannot hold a padded key.
            if (payload.Length < 16 + 16 + 32)
            {
                throw new CryptographicException("Wrapped content key payload is malformed.");
            }

            var wrapIv = new byte[16];
            Buffer.BlockCopy(payload, 0, wrapIv, 0, 16);

            int cipherLen = payload.Length - 16 - 32;
            var cipherBytes = new byte[cipherLen];
            Buffer.BlockCopy(payload, 16, cipherBytes, 0, cipherLen);

            var storedTag = new byte[32];
            Buffer.BlockCopy(payload, 16 + cipherLen, storedTag, 0, 32);

            byte[] wrapEncKey = DeriveSubKey(kek, WrapEncLabel);
            byte[] wrapMacKey = DeriveSubKey(kek, WrapMacLabel);

            try
            {
                byte[] expectedTag = _integrityValidator.ComputeHmac(wrapMacKey, Concat(wrapIv, cipherBytes));
                // The tag is checked before decryption, so tampered or wrong-device input never
                // reaches the padding check.
                if (!_integrityValidator.TagsMatch(expectedTag, storedTag))
                {
                    throw new CryptographicException(
                        "Wrapped content key failed integrity verification - it may be tampered or bound to a different device.");
                }

                return OfflineEnvelopeFormat.DecryptChunk(cipherBytes, wrapEncKey, wrapIv);
            }
            finally
            {
                Array.Clear(wrapEncKey, 0, wrapEncKey.Length);
                Array.Clear(wrapMacKey, 0, wrapMacKey.Length);
            }
        }

        /// <inheritdoc />
        public byte[] GenerateRandomKey(int sizeBytes)
        {
            // A negative size throws from the array allocation. Zero returns an empty array.
            var buffer = new byte[sizeBytes];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            return buffer;
        }

        /// <summary>
        /// Loads this device's DPAPI-protected identity file, or mints one on first use (and
        /// immediately DPAPI-protects and persists it) if none exists yet. Callers get the raw
        /// <c>{ deviceId, deviceSecret }</c> arrays and must never persist them on their own.
        /// </summary>
        private void LoadOrCreateIdentity(out byte[] deviceId, out byte[] deviceSecret)
        {
            if (File.Exists(_deviceKeyFilePath))
            {
                byte[] protectedBytes = File.ReadAllBytes(_deviceKeyFilePath);
                byte[] plainBytes;
                try
                {
                    // LocalMachine scope ties the file to this machine rather than to a user
                    // account, so every account on the machine derives the same identity.
                    plainBytes = ProtectedData.Unprotect(
                        protectedBytes, DpapiEntropy, DataProtectionScope.LocalMachine);
                }
                catch (CryptographicException ex)
                {
                    throw new CryptographicException(
                        "Device identity file could not be unprotected on this machine - it was tampered with, corrupted, or copied from a different device.",
                        ex);
                }

                deviceId = new byte[16];
                deviceSecret = new byte[32];
                // This assumes the unprotected blob holds at least 48 bytes: 16 for the ID, then
                // 32 for the secret. A shorter blob makes BlockCopy throw.
                Buffer.BlockCopy(plainBytes, 0, deviceId, 0, 16);
                Buffer.BlockCopy(plainBytes, 16, deviceSecret, 0, 32);
                Array.Clear(plainBytes, 0, plainBytes.Length);
                return;
            }

            // First use on this machine: mint a fresh identity, DPAPI-protect it, persist it.
            deviceId = Guid.NewGuid().ToByteArray();
            deviceSecret = GenerateRandomKey(32);

            byte[] plain = Concat(deviceId, deviceSecret);
            try
            {
                byte[] protectedBytes = ProtectedData.Protect(
                    plain, DpapiEntropy, DataProtectionScope.LocalMachine);

                string dir = Path.GetDirectoryName(_deviceKeyFilePath);
                // A bare file name has no directory part, which is why an empty result is skipped.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // The identity is returned even though a concurrent first use in another process
                // could write a different one. The file written last wins on later loads.
                File.WriteAllBytes(_deviceKeyFilePath, protectedBytes);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>Simple HMAC-SHA256 sub-key derivation - every UTF-8 label used here is distinct, so the derived keys never collide.</summary>
        private static byte[] DeriveSubKey(byte[] key, string label)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(label));
            }
        }

        private static byte[] Concat(params byte[][] parts)
        {
            int total = 0;
            foreach (byte[] p in parts) total += p.Length;

            var combined = new byte[total];
            int offset = 0;
            foreach (byte[] p in parts)
            {
                Buffer.BlockCopy(p, 0, combined, offset, p.Length);
                offset += p.Length;
            }
            return combined;
        }
    }
}
