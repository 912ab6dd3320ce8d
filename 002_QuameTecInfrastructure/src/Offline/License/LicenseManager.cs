/*
 * Stores, loads and checks an offline license kept as DPAPI-protected JSON, bound to this machine
 * and this device id. LicenseCanonicalizer turns a license into the exact bytes its signature
 * covers, and also into and out of full JSON. PersistLicense serializes the license, protects it
 * with machine scope and fixed entropy, and writes it. CheckAutoLogin undoes those steps in
 * reverse, then checks device binding, signature and expiry, and stops at the first failure with
 * "Missing", "Tampered", "Expired" or "Valid". Both methods must use the same entropy and scope,
 * or every read fails as Tampered.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Security;

namespace QuameTec.Infrastructure.Offline.License
{
    internal static class LicenseCanonicalizer
    {
        /// <summary>
        /// Fields are joined with '|' in a fixed order, and dates use the round-trip "o" format so
        /// the same instant always gives the same text. Changing the order, separators or
        /// formatting changes the bytes, and every license issued before would then fail
        /// verification. The Signature field itself is left out.
        /// </summary>
        internal static byte[] ComputeCanonicalBytes(OfflineLicense license)
        {
            var sb = new StringBuilder();
            sb.Append(license.LicenseId).Append('|');
            sb.Append(license.UserId).Append('|');
            sb.Append(license.DeviceId).Append('|');
            sb.Append(license.IssuedAtUtc.ToString("o")).Append('|');
            sb.Append(license.ExpiresAtUtc.ToString("o")).Append('|');
            sb.Append(license.SchemaVersion).Append('|');
            // A null package list gives the same empty field as an empty array, so both sign
            // identically.
            var pkgs = license.AllowedPackageIds ?? new string[0];
            sb.Append(string.Join(",", pkgs));
            sb.Append('|');

            // Schema 1 licenses leave out MaxPairedDevices, which keeps their bytes as they were
            // signed.
            if (license.SchemaVersion >= 2)
            {
                sb.Append(license.MaxPairedDevices).Append('|');
            }

            if (license.WrappedContentKeys != null)
            {
                // Ordinal sort by key makes the bytes independent of dictionary order; keys "b"
                // and "A" always come out as "A=..;b=..;".
                foreach (var kv in System.Linq.Enumerable.OrderBy(license.WrappedContentKeys, kv => kv.Key, StringComparer.Ordinal))
                {
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
                }
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        internal static byte[] SerializeFull(OfflineLicense license)
        {
            var ser = new DataContractJsonSerializer(typeof(OfflineLicense));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, license);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A payload that is not an OfflineLicense gives null through the 'as' cast, while
        /// malformed JSON throws; CheckAutoLogin handles both.
        /// </summary>
        internal static OfflineLicense Deserialize(byte[] json)
        {
            var ser = new DataContractJsonSerializer(typeof(OfflineLicense));
            using (var ms = new MemoryStream(json))
            {
                return ser.ReadObject(ms) as OfflineLicense;
            }
        }
    }

    public sealed class LicenseManager : ILicenseManager
    {
        private readonly IKeyManager _keyManager;
        private readonly string _licenseFilePath;

        public LicenseManager(IKeyManager keyManager)
            : this(keyManager, DefaultLicenseFilePath())
        {
        }

        /// <summary>
        /// Rejects a null key manager or an empty path up front, so later file calls always have a
        /// target.
        /// </summary>
        internal LicenseManager(IKeyManager keyManager, string licenseFilePath)
        {
            if (keyManager == null) throw new ArgumentNullException("keyManager");
            if (string.IsNullOrEmpty(licenseFilePath)) throw new ArgumentException("licenseFilePath");
            _keyManager = keyManager;
            _licenseFilePath = licenseFilePath;
        }

        /// <summary>
        /// A machine-wide folder, matching the LocalMachine DPAPI scope used for the blob.
        /// </summary>
        internal static string DefaultLicenseFilePath()
        {
            string commonApp = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonApp, "QuameTec", "Offline", "License", "device.lic");
        }

        public LicenseCheckResultDto CheckAutoLogin()
        {
            // A missing file counts as never licensed, not as tampering.
            if (!File.Exists(_licenseFilePath))
            {
                return new LicenseCheckResultDto { Status = "Missing" };
            }

            byte[] protectedBlob;
            try
            {
                protectedBlob = File.ReadAllBytes(_licenseFilePath);
            }
            catch (IOException ex)
            {
                return Tampered("License file could not be read: " + ex.Message);
            }

            byte[] json;
            try
            {
                // With LocalMachine scope, a blob protected on another machine or with other
                // entropy throws here.
                json = ProtectedData.Unprotect(protectedBlob, DpapiEntropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                return Tampered("License file could not be unprotected on this machine - it was tampered with, corrupted, or copied from a different device.");
            }

            OfflineLicense license;
            try
            {
                license = LicenseCanonicalizer.Deserialize(json);
            }
            catch (Exception)
            {
                return Tampered("License file is corrupt and could not be parsed.");
            }

            if (license == null || string.IsNullOrWhiteSpace(license.Signature))
            {
                return Tampered("License file is missing required fields.");
            }

            // Checking the device binding before the signature lets a copied license get this
            // specific message.
            if (!string.Equals(license.DeviceId, _keyManager.GetOrCreateDeviceId(), StringComparison.Ordinal))
            {
                return Tampered("License is bound to a different device - it was likely copied from another machine.");
            }

            byte[] canonical = LicenseCanonicalizer.ComputeCanonicalBytes(license);
            byte[] sigBytes;
            try
            {
                sigBytes = Convert.FromBase64String(license.Signature);
            }
            catch (FormatException)
            {
                return Tampered("License signature is malformed.");
            }

            // Any edit to a field inside the canonical bytes makes this fail.
            if (!OfflineSignature.Verify(canonical, sigBytes))
            {
                return Tampered("License signature verification failed - the license was edited after it was issued.");
            }

            // Expiry is tested only after the signature passes, and the license is still returned
            // so the caller can show it. The comparison is strict, so the exact expiry instant
            // still counts as valid.
            if (DateTime.UtcNow > license.ExpiresAtUtc)
            {
                return new LicenseCheckResultDto { Status = "Expired", License = license };
            }

            return new LicenseCheckResultDto { Status = "Valid", License = license };
        }

        public void PersistLicense(OfflineLicense license)
        {
            if (license == null) throw new ArgumentNullException("license");

            byte[] json = LicenseCanonicalizer.SerializeFull(license);
            // The whole JSON, signature included, is protected.
            byte[] protectedBlob = ProtectedData.Protect(json, DpapiEntropy, DataProtectionScope.LocalMachine);

            string dir = Path.GetDirectoryName(_licenseFilePath);
            // Creates missing folders first; WriteAllBytes then replaces any existing file.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllBytes(_licenseFilePath, protectedBlob);
        }

        public void ClearLicense()
        {
            // Clearing when no file exists does nothing.
            if (File.Exists(_licenseFilePath))
            {
                File.Delete(_licenseFilePath);
            }
        }

        private static LicenseCheckResultDto Tampered(string message)
        {
            return new LicenseCheckResultDto { Status = "Tampered", ErrorMessage = message };
        }

        /// <summary>
        /// Changing this value makes every existing license file fail to unprotect.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("QuameTec.Offline.License.v1");
    }
}
