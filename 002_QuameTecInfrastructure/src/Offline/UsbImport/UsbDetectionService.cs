using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.UsbImport
{
    // Concrete IUsbDetectionService. Walks every currently-attached logical drive
    // looking for a QuameTecOffline folder holding a manifest, then pre-validates each
    // one's manifest signature via IPackageValidator so the UI can show honest state per package.
    //
    // The scan runs on a background Task so the UI thread isn't blocked while each
    // package's manifest.sig is verified. Failures on removed or disconnected drives
    // are caught and skipped rather than being treated as fatal.
    //
    // Drives are deliberately not filtered by drive type. A drive that doesn't have a
    // QuameTecOffline folder simply contributes zero results to the final list.
    public sealed class UsbDetectionService : IUsbDetectionService
    {
        private const string PackageFolderName = "QuameTecOffline";
        private const string ManifestFileName = "manifest.json";
        // Bounds the recursive probe so selecting a drive root does not deep-scan
        // removable media for several seconds.
        private const int MaxScanDepth = 6;

        private readonly IPackageValidator _packageValidator;

        public UsbDetectionService(IPackageValidator packageValidator)
        {
            if (packageValidator == null) throw new ArgumentNullException("packageValidator");
            _packageValidator = packageValidator;
        }

        public Task<IList<DetectedOfflinePackageDto>> ScanForPackagesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run<IList<DetectedOfflinePackageDto>>(delegate
            {
                return Scan(cancellationToken);
            }, cancellationToken);
        }

        public Task<IList<DetectedOfflinePackageDto>> InspectFolderAsync(string parentFolderPath,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run<IList<DetectedOfflinePackageDto>>(delegate
            {
                return InspectFolder(parentFolderPath, cancellationToken);
            }, cancellationToken);
        }

        private IList<DetectedOfflinePackageDto> Scan(CancellationToken cancellationToken)
        {
            List<DetectedOfflinePackageDto> found = new List<DetectedOfflinePackageDto>();

            // GetDrives returns every logical drive, including fixed and network drives.
            DriveInfo[] drives = DriveInfo.GetDrives();

            for (int i = 0; i < drives.Length; i++)
            {
                // Checked per drive so cancellation takes effect between drives rather than only
                // at the end.
                cancellationToken.ThrowIfCancellationRequested();

                DriveInfo drive = drives[i];
                try
                {
                    found.AddRange(InspectDrive(drive, cancellationToken));
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation is not swallowed by the catch-all that skips
                    // failing drives.
                    throw;
                }
                catch
                {
                    // A single misbehaving or removed drive must not abort the whole
                    // scan - skip and try the next one.
                }
            }

            // No deduplication: the same package found on two drives is reported twice.
            return found;
        }

        private IEnumerable<DetectedOfflinePackageDto> InspectDrive(DriveInfo drive, CancellationToken cancellationToken)
        {
            // yield defers this check until enumeration, so it runs inside Scan's try block.
            if (!drive.IsReady)
            {
                // Drive removed or not ready - nothing here to inspect.
                yield break;
            }

            // Measured once per drive and shared by every package found on it.
            string busSpeed = DetectBusSpeedSafe(drive.Name);

            foreach (string packageFolder in FindPackageFolders(drive.RootDirectory.FullName, MaxScanDepth, cancellationToken))
            {
                yield return InspectPackageFolder(packageFolder, drive.Name, busSpeed);
            }
        }

        /// <summary>
        /// Folders picked by the user have no drive letter, so bus speed is always reported as
        /// "Unknown".
        /// </summary>
        private IList<DetectedOfflinePackageDto> InspectFolder(string parentFolderPath, CancellationToken cancellationToken)
        {
            List<DetectedOfflinePackageDto> found = new List<DetectedOfflinePackageDto>();

            // A missing or blank folder yields an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(parentFolderPath) || !Directory.Exists(parentFolderPath))
            {
                return found;
            }

            foreach (string packageFolder in FindPackageFolders(parentFolderPath, MaxScanDepth, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                found.Add(InspectPackageFolder(packageFolder, parentFolderPath, "Unknown"));
            }

            return found;
        }

        // Depth-limited so selecting a drive root does not deep-scan the whole stick;
        // stops descending once a package folder with a manifest is found below the current directory.
        private static IEnumerable<string> FindPackageFolders(
            string folderPath,
            int remainingDepth,
            CancellationToken cancellationToken)
        {
            // The root folder itself is checked first, so a selected parent that directly contains
            // QuameTecOffline is found at depth 0.
            cancellationToken.ThrowIfCancellationRequested();

            string packageFolder = Path.Combine(folderPath, PackageFolderName);
            bool hasManifest;
            try
            {
                // Access errors count as "no manifest" so the search continues into subfolders.
                hasManifest = File.Exists(Path.Combine(packageFolder, ManifestFileName));
            }
            catch
            {
                hasManifest = false;
            }

            if (hasManifest)
            {
                yield return packageFolder;
                // A package folder's parent is not searched further, so sibling folders below it
                // are never scanned.
                yield break;
            }

            // MaxScanDepth 6 lets a package be found up to six folder levels below the starting
            // folder.
            if (remainingDepth <= 0) yield break;

            string[] subDirectories;
            try
            {
                subDirectories = Directory.GetDirectories(folderPath);
            }
            catch
            {
                yield break; // Folder removed or unreadable.
            }

            for (int d = 0; d < subDirectories.Length; d++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                string subDirectory = subDirectories[d];
                if (string.Equals(Path.GetFileName(subDirectory), PackageFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // A packages folder is never a parent of another packages folder.
                }

                foreach (string found in FindPackageFolders(subDirectory, remainingDepth - 1, cancellationToken))
                {
                    yield return found;
                }
            }
        }

        /// <summary>
        /// Never throws for invalid packages; failures become a DTO with IsManifestReadable false
        /// and a status message.
        /// </summary>
        private DetectedOfflinePackageDto InspectPackageFolder(string packageFolder, string driveLetterOrPath, string busSpeed)
        {
            DetectedOfflinePackageDto result = new DetectedOfflinePackageDto();
            result.DriveLetter = driveLetterOrPath;
            result.RootPath = packageFolder;
            // Starts as false and becomes true only once the validator accepts the package.
            result.IsSignatureVerified = false;
            result.UsbBusSpeed = busSpeed;
            // See UsbBusSpeedDetector for how "USB 3.x" is classified.
            result.IsUsb3Capable = string.Equals(busSpeed, UsbBusSpeedDetector.Usb3, StringComparison.Ordinal);

            // Only structure and signature are checked here; file hashes are verified in a
            // separate pass.
            PackageValidationResultDto validation = _packageValidator.ValidateStructureAndSignature(packageFolder);

            if (!validation.IsValid)
            {
                result.IsManifestReadable = false;
                result.StatusMessage = validation.ErrorMessage;
                return result;
            }

            QuameTec.Domain.Entities.OfflineManifest manifest = validation.Manifest;
            result.PackageId = manifest.PackageId;
            result.Title = manifest.Title;
            result.FormatVersion = manifest.FormatVersion;
            result.Board = manifest.Board;
            result.Medium = manifest.Medium;
            result.Standard = manifest.Standard;
            result.Subject = manifest.Subject;
            result.Chapter = manifest.Chapter;
            result.FileCount = manifest.Files != null ? manifest.Files.Length : 0;
            // Sums manifest-declared sizes, not the sizes of files on disk.
            result.TotalSizeBytes = manifest.Files != null ? manifest.Files.Sum(f => f.SizeBytes) : 0;
            result.IsManifestReadable = true;
            result.IsSignatureVerified = true;
            result.StatusMessage = "Signature verified. Ready to import.";
            return result;
        }

        // WMI queries can throw on some devices; that must never abort the USB scan.
        private static string DetectBusSpeedSafe(string driveLetter)
        {
            try
            {
                // Catches any exception type, including ones DetectBusSpeed itself does not
                // handle.
                return UsbBusSpeedDetector.DetectBusSpeed(driveLetter);
            }
            catch (Exception)
            {
                return UsbBusSpeedDetector.Unknown;
            }
        }
    }
}
