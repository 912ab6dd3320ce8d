/*
 * Runs a USB package import on a thread-pool thread through Task.Run and reports the outcome as an
 * ImportOfflinePackageResultDto. A failed validation or hash check gives Success = false with a
 * message. I/O exceptions are not caught, so they fault the returned task instead. A single
 * UsbImportProgressDto holds the running totals for the whole package: the loop in Import and the
 * read callback in CopyVerified both update it, and Snapshot copies it before each report. Reports
 * are throttled by one Stopwatch, which starts after validation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Storage;

namespace QuameTec.Infrastructure.Offline.UsbImport
{
    // Concrete IUsbImportService. Re-validates the package's manifest signature, then copies
    // each manifest file into ContentRoot\<PackageId>\, hashing it in the same pass. A file only
    // takes its final name once its SHA-256 matches the signed manifest; the package is registered
    // in the catalog only when every file did.
    public sealed class UsbImportService : IUsbImportService
    {
        /// <summary>
        /// Buffer size for both the source and the .partial FileStream of each copy (1 MiB).
        /// </summary>
        private const int CopyBufferSize = 1024 * 1024;
        /// <summary>
        /// Minimum gap between throttled progress reports. The stage change to "Registering" is
        /// reported without this limit.
        /// </summary>
        private const long ProgressIntervalMilliseconds = 250;

        private readonly IPackageValidator _packageValidator;
        private readonly IIntegrityValidator _integrityValidator;
        private readonly IOfflineCatalogRepository _catalogRepository;

        /// <summary>
        /// All three dependencies are required, and a null one throws ArgumentNullException naming
        /// the parameter.
        /// </summary>
        public UsbImportService(IPackageValidator packageValidator, IIntegrityValidator integrityValidator, IOfflineCatalogRepository catalogRepository)
        {
            if (packageValidator == null) throw new ArgumentNullException("packageValidator");
            if (integrityValidator == null) throw new ArgumentNullException("integrityValidator");
            if (catalogRepository == null) throw new ArgumentNullException("catalogRepository");
            _packageValidator = packageValidator;
            _integrityValidator = integrityValidator;
            _catalogRepository = catalogRepository;
        }

        /// <summary>
        /// Imports with no progress reporting and with both validity overrides left null.
        /// </summary>
        public Task<ImportOfflinePackageResultDto> ImportAsync(DetectedOfflinePackageDto detectedPackage)
        {
            return ImportAsync(detectedPackage, null);
        }

        /// <summary>
        /// The null check runs before Task.Run, so a null package throws on the caller's thread
        /// rather than faulting the task. Progress callbacks come from the worker thread.
        /// </summary>
        public Task<ImportOfflinePackageResultDto> ImportAsync(
            DetectedOfflinePackageDto detectedPackage,
            IProgress<UsbImportProgressDto>? progress,
            DateTime? validUntilUtcOverride = null,
            DateTime? validFromUtcOverride = null)
        {
            if (detectedPackage == null) throw new ArgumentNullException("detectedPackage");
            return Task.Run(() => Import(detectedPackage, progress, validUntilUtcOverride, validFromUtcOverride));
        }

        private ImportOfflinePackageResultDto Import(
            DetectedOfflinePackageDto detectedPackage,
            IProgress<UsbImportProgressDto> progress,
            DateTime? validUntilUtcOverride,
            DateTime? validFromUtcOverride)
        {
            // The package may have changed on the drive since the scan, so the signature is
            // checked again and only this freshly verified manifest is used.
            PackageValidationResultDto validation = _packageValidator.ValidateStructureAndSignature(detectedPackage.RootPath);
            // A result without a manifest counts as a failure even when IsValid is true. A
            // validator that gives no ErrorMessage gets the generic text.
            if (!validation.IsValid || validation.Manifest == null)
            {
                return Fail(validation.ErrorMessage ?? "The package could not be validated.");
            }

            OfflineManifest manifest = validation.Manifest;
            // A null Files array is treated as empty, so a manifest listing nothing fails rather
            // than registering an empty package.
            OfflineManifestEntry[] entries = manifest.Files ?? new OfflineManifestEntry[0];
            if (entries.Length == 0)
            {
                return Fail("The package manifest lists no content files.");
            }

            // TotalBytesForPackage sums the sizes declared in the manifest, while
            // BytesTransferredForPackage counts the bytes actually read, so the two can differ
            // when a file's real size does not match.
            var report = new UsbImportProgressDto
            {
                Stage = "Copying",
                TotalFiles = entries.Length,
                TotalBytesForPackage = entries.Sum(e => e.SizeBytes),
                DestinationPath = Path.Combine(OfflineStoragePaths.ContentRoot(), manifest.PackageId)
            };

            var items = new List<OfflineContentItemDto>();
            var failedFileIds = new List<string>();
            Stopwatch clock = Stopwatch.StartNew();

            for (int i = 0; i < entries.Length; i++)
            {
                OfflineManifestEntry entry = entries[i];
                // A null RelativePath combines to the package root folder itself. File.Exists is
                // false for a folder, so that entry is recorded as failed.
                string sourcePath = Path.Combine(detectedPackage.RootPath, entry.RelativePath ?? string.Empty);
                string destinationPath = Path.Combine(report.DestinationPath, entry.RelativePath ?? string.Empty);
                // One-based for display: the first entry reports 1 of TotalFiles.
                report.CurrentFileIndex = i + 1;
                report.CurrentFileName = Path.GetFileName(sourcePath);

                // A missing source short-circuits before CopyVerified, so no destination folder is
                // created for it. Failures do not stop the loop, so the final message can list
                // every failed FileId.
                if (!File.Exists(sourcePath) || !CopyVerified(sourcePath, destinationPath, entry.Sha256, report, progress, clock))
                {
                    failedFileIds.Add(entry.FileId);
                    continue;
                }

                // Added only for verified files, so when the catalog is reached there is one item
                // per manifest entry, in manifest order. The metadata comes from the signed
                // manifest, not from the copied file.
                items.Add(new OfflineContentItemDto
                {
                    PackageId = manifest.PackageId,
                    PackageTitle = manifest.Title,
                    Board = manifest.Board,
                    Medium = manifest.Medium,
                    Standard = manifest.Standard,
                    Subject = manifest.Subject,
                    Chapter = entry.Chapter,
                    FileId = entry.FileId,
                    Title = entry.Title,
                    SizeBytes = entry.SizeBytes,
                    Sha256 = entry.Sha256,
                    DurationSeconds = entry.DurationSeconds,
                    LocalEncryptedFilePath = destinationPath,
                    StorageFolderPath = Path.GetDirectoryName(destinationPath),
                    Status = "Active"
                });
            }

            // The catalog takes only fully imported packages.
            if (failedFileIds.Count > 0)
            {
                // For example, two failures out of five entries give "2 of 5 file(s) ... (fileA,
                // fileB)".
                return Fail(string.Format("Import of '{0}' failed: {1} of {2} file(s) were missing or did not match the signed manifest ({3}).",
                    manifest.Title, failedFileIds.Count, entries.Length, string.Join(", ", failedFileIds)));
            }

            report.Stage = "Registering";
            if (progress != null) progress.Report(Snapshot(report));
            // The override dates are passed on unchanged, including null.
            _catalogRepository.RegisterImportedPackage(manifest, items, validUntilUtcOverride, validFromUtcOverride);

            return new ImportOfflinePackageResultDto
            {
                Success = true,
                Message = string.Format("Imported '{0}' ({1} file(s)).", manifest.Title, items.Count)
            };
        }

        /// <summary>
        /// Copies one file to a temporary name while hashing it, and moves it over the final name
        /// only when the hash matches; a mismatching copy is deleted.
        /// </summary>
        private bool CopyVerified(string sourcePath, string destinationPath, string expectedSha256,
            UsbImportProgressDto report, IProgress<UsbImportProgressDto> progress, Stopwatch clock)
        {
            // Creates any subfolders named in RelativePath before the .partial file is opened
            // inside them.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
            // The temporary file sits in the same folder as the target, so the later File.Move
            // happens within one folder.
            string partialPath = destinationPath + ".partial";
            try
            {
                string actualSha256;
                // Starting at minus the interval makes the first block report at once, because
                // elapsed minus lastReportAt is then at least 250.
                long lastReportAt = -ProgressIntervalMilliseconds;
                using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize))
                using (var destination = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize))
                using (var copying = new CopyingReadStream(source, destination, read =>
                {
                    // A running total across all files of the package, not a count for the current
                    // file.
                    report.BytesTransferredForPackage += read;
                    long elapsed = clock.ElapsedMilliseconds;
                    if (progress != null && elapsed - lastReportAt >= ProgressIntervalMilliseconds)
                    {
                        lastReportAt = elapsed;
                        // An average for the package so far: 50 MiB after 10,000 ms gives
                        // 52,428,800 / 1,048,576 / 10 = 5 MB/s. It is 0 while no whole millisecond
                        // has elapsed.
                        report.TransferRateMbPerSecond = elapsed > 0 ? report.BytesTransferredForPackage / (1024.0 * 1024.0) / (elapsed / 1000.0) : 0;
                        progress.Report(Snapshot(report));
                    }
                }))
                {
                    // Bytes reach the .partial file only as they are read, so the copy is complete
                    // only if the hasher reads the stream to its end.
                    actualSha256 = _integrityValidator.ComputeSha256Hex(copying);
                }

                // The using blocks have already closed both streams here, which the later Move and
                // Delete need. The hex comparison ignores case. On a mismatch the .partial file is
                // left for the finally block to delete.
                if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // File.Move without an overwrite flag throws when the target exists, so an earlier
                // copy is removed first.
                if (File.Exists(destinationPath)) File.Delete(destinationPath);
                File.Move(partialPath, destinationPath);
                return true;
            }
            finally
            {
                // Runs on every exit, including exceptions from copying or hashing. After a
                // successful Move the .partial name no longer exists, so nothing is deleted.
                if (File.Exists(partialPath)) File.Delete(partialPath);
            }
        }

        // Progress<T> runs its handler later on another thread, so each report gets its own copy.
        private static UsbImportProgressDto Snapshot(UsbImportProgressDto report)
        {
            // Copies every field of the report. A field added to UsbImportProgressDto must be
            // added here too, or listeners will never see it.
            return new UsbImportProgressDto
            {
                Stage = report.Stage,
                CurrentFileIndex = report.CurrentFileIndex,
                TotalFiles = report.TotalFiles,
                CurrentFileName = report.CurrentFileName,
                BytesTransferredForPackage = report.BytesTransferredForPackage,
                TotalBytesForPackage = report.TotalBytesForPackage,
                TransferRateMbPerSecond = report.TransferRateMbPerSecond,
                DestinationPath = report.DestinationPath
            };
        }

        private static ImportOfflinePackageResultDto Fail(string message)
        {
            return new ImportOfflinePackageResultDto { Success = false, Message = message };
        }

        /// <summary>
        /// Read-only stream over the source that writes every block it hands out to the
        /// destination, so hashing the stream also copies the file.
        /// </summary>
        private sealed class CopyingReadStream : Stream
        {
            private readonly Stream _source;
            private readonly Stream _destination;
            private readonly Action<int> _onRead;

            public CopyingReadStream(Stream source, Stream destination, Action<int> onRead)
            {
                _source = source;
                _destination = destination;
                _onRead = onRead;
            }

            /// <summary>
            /// At end of stream the source returns 0, so nothing is written and the callback is not
            /// called. Only the bytes actually read are written, at the same offset.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = _source.Read(buffer, offset, count);
                if (read > 0)
                {
                    _destination.Write(buffer, offset, read);
                    _onRead(read);
                }
                return read;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            /// <summary>
            /// Length and Position pass through to the source, but seeking, setting Position and
            /// writing are refused. Flush does nothing, and disposing this wrapper leaves both
            /// inner streams to their own using blocks.
            /// </summary>
            public override long Length { get { return _source.Length; } }
            public override long Position { get { return _source.Position; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
