/*
 * Checks an offline package folder in two passes that callers run in order.
 * ValidateStructureAndSignature requires manifest.json and manifest.sig, verifies the signature
 * over the raw manifest bytes, and only then parses the manifest through the injected reader,
 * returning it inside the result. VerifyContentFileHashes takes that parsed manifest and hashes
 * each listed content file with the injected integrity validator, comparing against the recorded
 * SHA-256 values. Failures found by the checks are returned as results with IsValid false and a
 * message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Security;

namespace QuameTec.Infrastructure.Offline.UsbImport
{
    // Validates a source USB package folder: checks manifest.json + manifest.sig
    // are present and that the signature over manifest.json is valid.
    //
    // File-hash verification is a separate pass (VerifyContentFileHashes).
    public sealed class PackageValidator : IPackageValidator
    {
        /// <summary>
        /// Both names are looked up directly under the package root folder given to each check.
        /// </summary>
        private const string ManifestFileName = "manifest.json";
        private const string SignatureFileName = "manifest.sig";

        private readonly IManifestReader _manifestReader;
        private readonly IIntegrityValidator _integrityValidator;

        public PackageValidator(IManifestReader manifestReader, IIntegrityValidator integrityValidator)
        {
            if (manifestReader == null) throw new ArgumentNullException("manifestReader");
            if (integrityValidator == null) throw new ArgumentNullException("integrityValidator");
            _manifestReader = manifestReader;
            _integrityValidator = integrityValidator;
        }

        public PackageValidationResultDto ValidateStructureAndSignature(string packageRootFolder)
        {
            string manifestPath = Path.Combine(packageRootFolder, ManifestFileName);
            string signaturePath = Path.Combine(packageRootFolder, SignatureFileName);

            // Existence is checked in this order, so a folder missing both files reports the
            // missing manifest.
            if (!File.Exists(manifestPath))
            {
                return Fail("manifest.json not found in package.");
            }

            if (!File.Exists(signaturePath))
            {
                return Fail("manifest.sig not found - package is unsigned and cannot be trusted.");
            }

            // The signature is verified over the *exact* file bytes, not a re-serialization
            // of the deserialized manifest: re-serializing produces a different byte sequence
            // (spacing/newlines don't round-trip) and would fail verification against an
            // authentic manifest.sig.
            byte[] manifestBytes;
            byte[] signatureBytes;
            try
            {
                // Both files are read whole into memory; only IOException becomes a failure result
                // here, and other exceptions from the reads reach the caller.
                manifestBytes = File.ReadAllBytes(manifestPath);
                signatureBytes = File.ReadAllBytes(signaturePath);
            }
            catch (IOException ex)
            {
                return Fail("Could not read manifest/signature files: " + ex.Message);
            }

            // Verification runs before any parsing, so an unsigned or altered manifest is rejected
            // without its content being deserialized.
            bool isValid = OfflineSignature.Verify(manifestBytes, signatureBytes);

            if (!isValid)
            {
                return Fail("Manifest signature verification failed - the package is unsigned by a trusted key, or has been tampered with since signing.");
            }

            OfflineManifest manifest;
            string verifiedManifestPath = null;
            try
            {
                // The manifest is parsed from a private copy of the verified byte array, not read
                // again from the package.
                verifiedManifestPath = Path.GetTempFileName();
                File.WriteAllBytes(verifiedManifestPath, manifestBytes);
                manifest = _manifestReader.ReadManifest(verifiedManifestPath);
            }
            catch (Exception ex)
            {
                // Any exception from the reader is reported as a failure carrying its message.
                return Fail("Manifest signature verified, but the manifest could not be parsed: " + ex.Message);
            }
            finally
            {
                // The temporary copy is removed whether parsing succeeded or failed.
                if (verifiedManifestPath != null) File.Delete(verifiedManifestPath);
            }

            PackageValidationResultDto result = new PackageValidationResultDto();
            result.IsValid = true;
            // Success carries the parsed manifest so the caller can pass it on to
            // VerifyContentFileHashes.
            result.Manifest = manifest;
            return result;
        }

        public PackageValidationResultDto VerifyContentFileHashes(string packageRootFolder, OfflineManifest manifest)
        {
            // A manifest listing no files fails rather than passing trivially.
            if (manifest == null || manifest.Files == null || manifest.Files.Length == 0)
            {
                return Fail("Manifest has no file entries to verify.");
            }

            foreach (OfflineManifestEntry entry in manifest.Files)
            {
                // A null RelativePath resolves to the package root itself, which File.Exists
                // reports as missing because it is a directory, so such an entry fails as a
                // missing file.
                string absolutePath = Path.Combine(packageRootFolder, entry.RelativePath ?? string.Empty);
                if (!File.Exists(absolutePath))
                {
                    return Fail(string.Format("Content file '{0}' listed in the manifest is missing from the package.", entry.FileId));
                }

                string actualHash;
                // The stream is disposed right after hashing, before the comparison.
                using (FileStream stream = File.OpenRead(absolutePath))
                {
                    actualHash = _integrityValidator.ComputeSha256Hex(stream);
                }

                // Hex case is ignored, so a recorded "AB12" matches a computed "ab12"; the loop
                // returns on the first missing or mismatching file, leaving later entries
                // unchecked.
                if (!string.Equals(actualHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail(string.Format("Content file '{0}' failed integrity verification - it does not match the hash recorded in the signed manifest.", entry.FileId));
                }
            }

            PackageValidationResultDto ok = new PackageValidationResultDto();
            ok.IsValid = true;
            // Files in the folder that the manifest does not list are not examined.
            ok.Manifest = manifest;
            return ok;
        }

        private static PackageValidationResultDto Fail(string message)
        {
            // Failure results leave Manifest unset.
            PackageValidationResultDto result = new PackageValidationResultDto();
            result.IsValid = false;
            result.ErrorMessage = message;
            return result;
        }
    }
}
