/*
 * Drives the USB import service and the expiry-check cleanup service against the real catalog
 * repository, on the temporary store and the _catalog and _root fields that the base class
 * provides. The import test swaps the signature check for a stub, so it exercises only copying,
 * per-file hash checks, registration and progress reporting. Before each ImportAsync call the test
 * sets the stub's Manifest field. The expiry test writes packages straight into the catalog with
 * chosen expiry and build times. It then calls the check repeatedly to show that packages are
 * reported once and that a package built in the future flags the clock.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Cleanup;
using QuameTec.Infrastructure.Offline.Security;
using QuameTec.Infrastructure.Offline.Storage;
using QuameTec.Infrastructure.Offline.UsbImport;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>
    /// UsbImportService and OfflineContentCleanupService with the program's OfflineCatalogRepository,
    /// on a temp store (OfflineStoreTestBase).
    /// </summary>
    [Collection("OfflineStorageLocation")]
    public class OfflineImportAndExpiryTests : OfflineStoreTestBase
    {
        /// <summary>Stands in front of the manifest-signature check: hands back the manifest as if manifest.sig verified.</summary>
        private sealed class AcceptingValidator : IPackageValidator
        {
            /// <summary>
            /// Set by the test before each import. When it is null the stub refuses the package
            /// with a missing-signature message.
            /// </summary>
            public OfflineManifest Manifest;
            public PackageValidationResultDto ValidateStructureAndSignature(string packageRootFolder)
            {
                return new PackageValidationResultDto { IsValid = Manifest != null, Manifest = Manifest, ErrorMessage = Manifest == null ? "manifest.sig not found" : null };
            }
            /// <summary>
            /// Not implemented here. The import below still succeeds, so hashes are checked against
            /// the Sha256 values that WriteFile puts in the manifest entries.
            /// </summary>
            public PackageValidationResultDto VerifyContentFileHashes(string packageRootFolder, OfflineManifest manifest) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Keeps every progress report in arrival order, so the test can look at intermediate
        /// stages and at the final percentage.
        /// </summary>
        private sealed class Recorder : IProgress<UsbImportProgressDto>
        {
            public readonly List<UsbImportProgressDto> Reports = new List<UsbImportProgressDto>();
            public void Report(UsbImportProgressDto value) { Reports.Add(value); }
        }

        /// <summary>
        /// Writes one content file into the package's content folder and returns the manifest entry
        /// for it. When matchingHash is false, the recorded SHA-256 is taken over the text plus
        /// "!", so it does not match the file on disk. For "bad", for example, the hash is of
        /// "bad!" while the file holds "bad".
        /// </summary>
        private OfflineManifestEntry WriteFile(string packageFolder, string fileId, string text, bool matchingHash = true)
        {
            var relativePath = Path.Combine("content", fileId + ".hrenc");
            Directory.CreateDirectory(Path.Combine(packageFolder, "content"));
            var bytes = Encoding.UTF8.GetBytes(text);
            File.WriteAllBytes(Path.Combine(packageFolder, relativePath), bytes);
            var hash = new IntegrityValidator().ComputeSha256Hex(matchingHash ? bytes : Encoding.UTF8.GetBytes(text + "!"));
            return new OfflineManifestEntry { FileId = fileId, Title = fileId, RelativePath = relativePath, SizeBytes = bytes.Length, Sha256 = hash };
        }

        [Fact]
        public async Task ImportCopiesVerifiedFilesRegistersThemAndRefusesAPackageWithAHashMismatch()
        {
            // One stub is shared across the three imports below, so reassigning its Manifest
            // changes what the next ImportAsync sees.
            var validator = new AcceptingValidator();
            IUsbImportService import = new UsbImportService(validator, new IntegrityValidator(), _catalog);
            // Fake drive folder. Only the content files are written here, because the stub
            // supplies the manifest without any manifest.json.
            var usb = Path.Combine(_root, "usb", "QuameTecOffline");
            var validUntil = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            validator.Manifest = new OfflineManifest { PackageId = "pkg-ok", Title = "Physics", Files = new[] { WriteFile(usb, "f1", "lesson one"), WriteFile(usb, "f2", "lesson two") } };
            var progress = new Recorder();
            // Only this first import gets a progress recorder and an explicit validity end time.
            // The later calls omit both.
            var ok = await import.ImportAsync(new DetectedOfflinePackageDto { RootPath = usb }, progress, validUntil);

            Assert.True(ok.Success, ok.Message);
            var items = _catalog.GetAllContent();
            Assert.Equal(new[] { "f1", "f2" }, items.Select(i => i.FileId).ToArray());
            // Copies land under the store's Content folder, grouped by package id, and keep the
            // package-relative path. So f2 ends up at Content/pkg-ok/content/f2.hrenc.
            var copied = Path.Combine(_root, "store", "Content", "pkg-ok", "content", "f2.hrenc");
            Assert.Equal(copied, items[1].LocalEncryptedFilePath);
            Assert.Equal("lesson two", File.ReadAllText(copied));
            Assert.Equal(validUntil, items[1].ValidUntilUtc);
            // With two files, the copy stage must at some point report CurrentFileIndex 2 of
            // TotalFiles 2, and the last report must be at 100 percent.
            Assert.Contains(progress.Reports, p => p.Stage == "Copying" && p.CurrentFileIndex == 2 && p.TotalFiles == 2);
            Assert.Equal(100, progress.Reports.Last().PercentComplete);

            // One file differs from the signed manifest: it never reaches its final name and the
            // package is not registered.
            var usb2 = Path.Combine(_root, "usb2");
            // g1's recorded hash matches its file and g2's does not. The test expects g1 to be
            // handled before g2.
            validator.Manifest = new OfflineManifest { PackageId = "pkg-bad", Title = "Maths", Files = new[] { WriteFile(usb2, "g1", "good"), WriteFile(usb2, "g2", "bad", matchingHash: false) } };
            var bad = await import.ImportAsync(new DetectedOfflinePackageDto { RootPath = usb2 });

            Assert.False(bad.Success);
            Assert.Contains("g2", bad.Message);
            Assert.DoesNotContain(_catalog.GetAllContent(), i => i.PackageId == "pkg-bad");
            var badFolder = Path.Combine(_root, "store", "Content", "pkg-bad", "content");
            // g1 was copied before the failure on g2, and it remains: the test expects g1.hrenc to
            // be the only file in the package's content folder.
            Assert.Equal(new[] { "g1.hrenc" }, Directory.GetFiles(badFolder).Select(Path.GetFileName).ToArray());

            // A package the validator refuses is not copied at all.
            validator.Manifest = null;
            // Reuses the first drive folder. The validator's error text comes back unchanged as
            // the result's Message.
            var refused = await import.ImportAsync(new DetectedOfflinePackageDto { RootPath = usb });
            Assert.False(refused.Success);
            Assert.Equal("manifest.sig not found", refused.Message);
        }

        /// <summary>
        /// Puts a package straight into the catalog with a single content item named after the
        /// package id. This skips import, so the expiry and build times can be chosen freely.
        /// </summary>
        private void Register(string packageId, string title, DateTime validUntilUtc, DateTime packagedAtUtc)
        {
            var manifest = new OfflineManifest { PackageId = packageId, Title = title, PackagedAtUtc = packagedAtUtc };
            _catalog.RegisterImportedPackage(manifest, new[] { new OfflineContentItemDto { FileId = packageId + "-f", Title = "f" } }, validUntilUtc);
        }

        [Fact]
        public void ExpiredAndExpiringPackagesAreNamedOnceAndAClockBeforeAPackageBuildIsImplausible()
        {
            // The cleanup service gets only the catalog, so the times it compares against come
            // from its own reading of the clock.
            IOfflineContentCleanupService cleanup = new OfflineContentCleanupService(_catalog);
            // Times are relative to the real clock: one package expired an hour ago, one expires
            // in five hours, and one in ten days.
            var now = DateTime.UtcNow;
            Register("p-expired", "Old Maths", now.AddHours(-1), now.AddDays(-30));
            Register("p-expiring", "Biology", now.AddHours(5), now.AddDays(-30));
            Register("p-later", "History", now.AddDays(10), now.AddDays(-30));

            var first = cleanup.CheckExpiringPackages();
            Assert.False(first.ClockLooksImplausible);
            Assert.Equal(new[] { "Old Maths" }, first.ExpiredPackageTitles.ToArray());
            // History, ten days out, falls outside the one-day window and so appears in neither
            // list.
            Assert.Equal(new[] { "Biology" }, first.ExpiringWithinOneDayPackageTitles.ToArray());

            // A second check straight afterwards names nothing, so an expired or expiring package
            // is reported only once across calls.
            var second = cleanup.CheckExpiringPackages();
            Assert.Empty(second.ExpiredPackageTitles);
            Assert.Empty(second.ExpiringWithinOneDayPackageTitles);

            // Chemistry's build time is three days after now. A clock reading earlier than a
            // package's build is what flips ClockLooksImplausible on the next check.
            Register("p-future", "Chemistry", now.AddDays(400), now.AddDays(3));
            Assert.True(cleanup.CheckExpiringPackages().ClockLooksImplausible);
        }
    }
}
