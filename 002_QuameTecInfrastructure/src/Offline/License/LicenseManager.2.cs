/*
 * Stores the device's offline license as DPAPI-protected JSON on disk and checks it again at
 * startup. PersistLicense serializes the full model through LicenseCanonicalizer, protects it in
 * machine scope with a fixed entropy and writes the file. CheckAutoLogin reverses those steps:
 * read, unprotect, deserialize, match the device id from the key manager, recompute the canonical
 * bytes and verify the signature, then check the expiry. A failed step returns a "Tampered" result
 * with a message, and an absent file returns "Missing".
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Security;
namespace QuameTec.Infrastructure.Offline.License
{
    /// <summary>
    /// Persists the device's offline license blob on disk, encrypted with
    /// DPAPI in machine scope.
    /// </summary>
    public sealed class LicenseManager : ILicenseManager
    {
        /// <summary>
        /// Constant entropy mixed into the Data Protection API call.
        /// </summary>
        private static readonly byte[] DpapiEntropy =
            Encoding.UTF8.GetBytes("QuameTec.Offline.License.v1");

        /// <summary>
        /// Only GetOrCreateDeviceId is called on this, to bind the license to the current device.
        /// </summary>
        private readonly IKeyManager _keyManager;
        private readonly string _licenseFilePath;

        /// <param name="keyManager">Used only to read this device's id.</param>
        public LicenseManager(IKeyManager keyManager)
            : this(keyManager, DefaultLicenseFilePath())
        {
        }

        /// <summary>
        /// Lets the file location be chosen explicitly; the public constructor passes
        /// DefaultLicenseFilePath.
        /// </summary>
        internal LicenseManager(IKeyManager keyManager, string licenseFilePath)
        {
            if (keyManager == null) throw new ArgumentNullException("keyManager");
            if (string.IsNullOrEmpty(licenseFilePath)) throw new ArgumentException("licenseFilePath");
            _keyManager = keyManager;
            _licenseFilePath = licenseFilePath;
        }

        /// <summary>
        /// CommonApplicationData is machine-wide, not per-user, which matches the LocalMachine
        /// protection scope used below.
        /// </summary>
        internal static string DefaultLicenseFilePath()
        {
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(programData, "QuameTec", "Offline", "License", "device.lic");
        }

        public LicenseCheckResultDto CheckAutoLogin()
        {
            // A missing file is reported as "Missing" with no license, kept apart from the
            // "Tampered" failures.
            if (!File.Exists(_licenseFilePath))
            {
                return new LicenseCheckResultDto { Status = "Missing" };
            }

            byte[] blob;
            try
            {
                // Only IOException becomes "Tampered"; any other exception from the read leaves
                // this method.
                blob = File.ReadAllBytes(_licenseFilePath);
            }
            catch (IOException ioEx)
            {
                return Tampered("License file could not be read: " + ioEx.Message);
            }

            byte[] json;
            try
            {
                // Needs the same entropy and LocalMachine scope that PersistLicense used; a
                // changed blob or one protected on another machine throws CryptographicException.
                json = ProtectedData.Unprotect(blob, DpapiEntropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                return Tampered(
                    "License file could not be unprotected on this machine - it was tampered " +
                    "with, corrupted, or copied from a different device.");
            }

            OfflineLicense license;
            try
            {
                // Any parse exception becomes "Tampered". The `as` cast yields null rather than
                // throwing, and the next check handles that null.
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

            // Ordinal comparison, so ids differing only in case count as different devices.
            if (!string.Equals(license.DeviceId, _keyManager.GetOrCreateDeviceId(), StringComparison.Ordinal))
            {
                return Tampered(
                    "License is bound to a different device - it was likely copied from " +
                    "another machine.");
            }

            // The Signature field is not in the canonical form, so these bytes are rebuilt from
            // the stored fields. Editing any signed field or wrapped key changes them and fails
            // Verify.
            byte[] canonical = LicenseCanonicalizer.ComputeCanonicalBytes(license);
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(license.Signature);
            }
            catch (FormatException)
            {
                return Tampered("License signature is malformed.");
            }
            if (!OfflineSignature.Verify(canonical, signature))
            {
                return Tampered(
                    "License signature verification failed - the license was edited after it was issued.");
            }

            // Runs only after the signature passes, so an "Expired" result still carries a
            // verified license. A current time exactly equal to ExpiresAtUtc still counts as
            // valid.
            if (DateTime.UtcNow > license.ExpiresAtUtc)
            {
                return new LicenseCheckResultDto { Status = "Expired", License = license };
            }

            return new LicenseCheckResultDto { Status = "Valid", License = license };
        }

        public void PersistLicense(OfflineLicense license)
        {
            if (null == license) throw new ArgumentNullException("license");

            byte[] json = LicenseCanonicalizer.SerializeFull(license);
            // Uses the same entropy and scope that CheckAutoLogin passes to Unprotect.
            byte[] blob = ProtectedData.Protect(json, DpapiEntropy, DataProtectionScope.LocalMachine);

            string dir = Path.GetDirectoryName(_licenseFilePath);
            // GetDirectoryName can return null or empty for a bare file name, so creation is
            // skipped in that case. CreateDirectory builds every missing parent.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Replaces any existing license file.
            File.WriteAllBytes(_licenseFilePath, blob);
        }

        public void ClearLicense()
        {
            // Does nothing when there is no file.
            if (File.Exists(_licenseFilePath))
            {
                File.Delete(_licenseFilePath);
            }
        }

        /// <summary>
        /// "Tampered" results carry only a message and never a License.
        /// </summary>
        private static LicenseCheckResultDto Tampered(string message)
        {
            return new LicenseCheckResultDto { Status = "Tampered", ErrorMessage = message };
        }
    }
}
