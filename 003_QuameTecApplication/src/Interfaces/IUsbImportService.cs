using System;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IUsbImportService
    {
        /// <summary>
        /// Equivalent to the overload below with no progress reporting and no validity overrides.
        /// </summary>
        Task<ImportOfflinePackageResultDto> ImportAsync(DetectedOfflinePackageDto detectedPackage);

        /// <summary>
        /// Imports with integrity validation interleaved into the existing per-file
        /// Stream.CopyTo pass (no separate pre-scan) -- a file's running SHA-256 is
        /// checked against the manifest the moment that file's own copy completes
        /// naturally, so only fully-validated content ever reaches disk, and the
        /// overall SHA-256/HMAC checks still never trigger any retry/repair of an
        /// already-imported library package.
        /// </summary>
        /// <param name="validUntilUtcOverride">Optional installed-license plan/trial
        /// expiry; only LicenseSyncService passes this (never plain USB import) -- see
        /// OfflineCatalogRepository.RegisterImportedPackage.</param>
        /// <param name="validFromUtcOverride">Optional installed-license trial/plan
        /// start date (Revise.exe's revise_get_trial's trial_start) -- same sole-caller rule
        /// as validUntilUtcOverride. Null => manifest's own builtAtUtc validFrom
        /// (ordinary retail-subscription case).</param>
        Task<ImportOfflinePackageResultDto> ImportAsync(
            DetectedOfflinePackageDto detectedPackage,
            IProgress<UsbImportProgressDto>? progress,
            DateTime? validUntilUtcOverride = null,
            DateTime? validFromUtcOverride = null);
    }
}
