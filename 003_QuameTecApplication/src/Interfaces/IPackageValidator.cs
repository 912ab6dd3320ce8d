using QuameTec.Application.DTOs;
using QuameTec.Domain.Entities;

namespace QuameTec.Application.Interfaces
{
    public interface IPackageValidator
    {
        /// <summary>
        /// Structural + signature validation only (no per-file content I/O).
        /// Manifest detection, required-folder/file presence, and the manifest signature are
        /// checked; per-existing-content-file hash validation is deliberately left to the
        /// caller's Stream.CopyTo interception (see UsbImportService) so a validation pass
        /// costs no extra full-file read.
        /// </summary>
        PackageValidationResultDto ValidateStructureAndSignature(string packageRootFolder);

        /// <summary>
        /// This is the full per-file hash pass. It reads every content file, unlike the structural
        /// check above.
        /// </summary>
        PackageValidationResultDto VerifyContentFileHashes(string packageRootFolder, OfflineManifest manifest);
    }
}
