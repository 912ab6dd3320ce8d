using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Dev;
using QuameTec.Infrastructure.Offline.Lan;
using QuameTec.Infrastructure.Offline.Providers;
using QuameTec.Infrastructure.Offline.Security;
using QuameTec.Infrastructure.Offline.Storage;
using QuameTec.Infrastructure.Offline.Usage;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>
    /// The offline library jobs on the program's own storage classes, built as ServiceRegistry builds them: deleting
    /// packages (22), the storage folder (22/30), the usage report (29) and a LAN share as content source (25).
    /// OfflineStoragePaths points at a temp store (OfflineStoreTestBase).
    /// </summary>
    [Collection("OfflineStorageLocation")]
    public class OfflineLibraryTests : OfflineStoreTestBase
    {
        private string _share;

        public override void Dispose()
        {
            base.Dispose();
            if (_share != null && Directory.Exists(_share)) Directory.Delete(_share, true);
        }

        /// <summary>Registers a package as UsbImportService leaves it: files under Content\{id}\content, rows in the catalog.</summary>
        private void Register(string packageId, string subject, params string[] fileIds)
        {
            var manifest = new OfflineManifest { PackageId = packageId, Title = subject + " pack", Board = "State", Medium = "English", Standard = "9th", Subject = subject };
            var items = fileIds.Select((id, i) =>
            {
                var path = Path.Combine(_store, "Content", packageId, "content", id + ".hrenc");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "cipher " + id);
                return new OfflineContentItemDto { FileId = id, Title = "Lesson " + id, LocalEncryptedFilePath = path, DisplayOrder = i };
            }).ToList();
            _catalog.RegisterImportedPackage(manifest, items);
        }

        private sealed class Recorder : IProgress<int>
        {
            public readonly List<int> Reports = new List<int>();
            public void Report(int value) { Reports.Add(value); }
        }

        [Fact]
        public async Task DeletingPackagesRemovesTheirFilesAndCatalogRowsOnly()
        {
            IOfflineContentManager manager = new OfflineContentManager(_catalog, new DevContentKeyStore());
            Register("pkg-a", "Maths", "a1", "a2");
            Register("pkg-b", "Science", "b1");
            var listed = await manager.GetImportedContentAsync();
            Assert.Equal(Path.Combine(_store, "Content", "pkg-a", "content"), listed.Single(i => i.FileId == "a2").StorageFolderPath);

            // A blank id is dropped; a package whose folder is already gone still loses its rows.
            var progress = new Recorder();
            var result = await manager.DeletePackagesAsync(new[] { "pkg-a", " ", "pkg-gone" }, progress);

            Assert.Equal(new[] { "pkg-a", "pkg-gone" }, result.DeletedPackageIds.ToArray());
            Assert.Empty(result.FailedPackageIds);
            Assert.Equal(new[] { 0, 50, 100 }, progress.Reports.ToArray());
            Assert.False(Directory.Exists(Path.Combine(_store, "Content", "pkg-a")));
            Assert.True(File.Exists(Path.Combine(_store, "Content", "pkg-b", "content", "b1.hrenc")));
            Assert.Equal(new[] { "b1" }, (await manager.GetImportedContentAsync()).Select(i => i.FileId).ToArray());
        }

        [Fact]
        public void NewStorageFolderTakesTheCatalogAlongAndAnUnusableOneIsRefused()
        {
            IOfflineStorageLocationService location = new OfflineStorageLocationService();
            Register("pkg-a", "Maths", "a1");
            Assert.Equal(_store, location.GetCurrentLocation().Path);
            Assert.True(location.GetCurrentLocation().IsWritable);

            Assert.False(location.SetLocation("  ").IsWritable);
            var blocker = Path.Combine(_root, "a-file");
            File.WriteAllText(blocker, "not a folder");
            var refused = location.SetLocation(blocker);
            Assert.False(refused.IsWritable);
            Assert.StartsWith("Could not write to this folder", refused.Message);
            Assert.Equal(_store, File.ReadAllText(_pointer));

            var moved = Path.Combine(_root, "moved");
            Assert.True(location.SetLocation(moved + Path.DirectorySeparatorChar).IsWritable);
            Assert.Equal(moved, File.ReadAllText(_pointer));
            Assert.True(File.Exists(Path.Combine(moved, "Metadata", "catalog.sqlite")));
            Assert.Equal("a1", new OfflineCatalogRepository().GetAllContent().Single().FileId);
        }

        /// <summary>
        /// The report BuildUsageReportForExport hands to UsageReportPdfGenerator. The PDF itself is not made here: the
        /// generator draws with Windows' Arial, which this Linux machine doesn't have.
        /// </summary>
        [Fact]
        public void UsageReportCountsPlaybackPerLessonAndPerSubject()
        {
            IUsageTrackingService usage = new UsageTrackingService(_catalog);
            usage.EnsureCreated();
            Assert.Equal("Never Used", usage.GetUsageReport().UsageStatus);
            Register("pkg-a", "Maths", "a1", "a2");
            Register("pkg-b", "Science", "b1");
            var items = _catalog.GetAllContent();

            // What the view model does at start and around each offline play (ShellViewModel.2 / .11).
            usage.RecordAppLaunch();
            usage.RecordContentStarted(items.Single(i => i.FileId == "a1"));
            usage.RecordContentEnded("a1", 120, true);
            usage.RecordContentStarted(items.Single(i => i.FileId == "a1"));
            usage.RecordContentEnded("a1", 30, false);
            usage.RecordContentStarted(items.Single(i => i.FileId == "b1"));
            usage.RecordContentEnded("b1", -5, true);
            usage.RecordContentEnded("a2", 60, true);

            var report = usage.GetUsageReport();
            Assert.Equal((1, "Active", "Lesson b1", "Science"), (report.TotalSessions, report.UsageStatus, report.LastContentTitle, report.LastSubject));
            var a1 = report.ContentUsage.Single(c => c.FileId == "a1");
            Assert.Equal((2, 150L, true), (a1.Sessions, a1.TimeSpentSeconds, a1.Completed));
            var b1 = report.ContentUsage.Single(c => c.FileId == "b1");
            Assert.Equal((1, 0L, false), (b1.Sessions, b1.TimeSpentSeconds, b1.Completed));
            Assert.Equal(2, report.ContentUsage.Count);
            Assert.Equal((150L, 2, 1), (report.TotalLearningTimeSeconds, report.ContentStartedCount, report.ContentCompletedCount));
            var maths = report.SubjectSummaries.Single(s => s.Subject == "Maths");
            Assert.Equal((2, 1, 1, 150L), (maths.TotalContentCount, maths.WatchedContentCount, maths.CompletedContentCount, maths.TimeSpentSeconds));
            var science = report.SubjectSummaries.Single(s => s.Subject == "Science");
            Assert.Equal((1, 1, 0), (science.TotalContentCount, science.WatchedContentCount, science.CompletedContentCount));
        }

        /// <summary>Stands in front of the manifest-signature check: only the folders it names count as signed.</summary>
        private sealed class SignedFolders : IPackageValidator
        {
            public readonly Dictionary<string, OfflineManifest> Manifests = new Dictionary<string, OfflineManifest>();
            public PackageValidationResultDto ValidateStructureAndSignature(string packageRootFolder)
            {
                Manifests.TryGetValue(Path.GetFileName(packageRootFolder), out var manifest);
                return new PackageValidationResultDto { IsValid = manifest != null, Manifest = manifest, ErrorMessage = manifest == null ? "signature verification failed" : null };
            }
            public PackageValidationResultDto VerifyContentFileHashes(string packageRootFolder, OfflineManifest manifest) { throw new NotSupportedException(); }
        }

        [Fact]
        public async Task LanShareListsSignedPackagesAndPlaysTheirLessons()
        {
            var lanConfig = (ILanConfigurationService)Activator.CreateInstance(typeof(LanConfigurationService), BindingFlags.Instance | BindingFlags.NonPublic, null,
                new object[] { Path.Combine(_root, "lan-config.json"), Path.Combine(_root, "lan-credential.bin") }, null);
            var validator = new SignedFolders();
            IContentProvider lan = new LanContentProvider(lanConfig, new NetworkShareConnector(), validator, new DevContentKeyStore());

            var unconfigured = await lan.CheckAvailabilityAsync();
            Assert.False(unconfigured.IsAvailable);
            Assert.Contains("not configured yet", unconfigured.Message);
            Assert.Empty(await lan.GetContentAsync());

            // An open share (no credentials), so NetworkShareConnector is never called. Under Mono the UNC path
            // \\127.0.0.1\name is a plain folder name relative to the working folder: that folder stands in for the
            // share. On Windows it would be a real share, which this test does not set up.
            if (Path.DirectorySeparatorChar != '/') return;
            var shareName = "qt-lan-" + Guid.NewGuid().ToString("N");
            lanConfig.SaveConfiguration(new LanServerConfigurationDto { HostOrIp = "127.0.0.1", SharedFolderName = shareName }, null);
            _share = Path.GetFullPath(lanConfig.GetConfiguration().SharedFolderPath);
            var missing = await lan.CheckAvailabilityAsync();
            Assert.False(missing.IsAvailable);
            Assert.Contains("was not found", missing.Message);

            var plain = Encoding.UTF8.GetBytes("lesson video bytes");
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            var encryption = new EncryptionService(new IntegrityValidator());
            Directory.CreateDirectory(Path.Combine(_share, "pkg-lan"));
            File.WriteAllText(Path.Combine(_share, "pkg-lan", "manifest.json"), "{}");
            using (var output = File.Create(Path.Combine(_share, "pkg-lan", "l1.hrenc")))
                encryption.Encrypt(new MemoryStream(plain), output, key);
            validator.Manifests["pkg-lan"] = new OfflineManifest { PackageId = "pkg-lan", Title = "Maths pack", Subject = "Maths", Files = new[] { new OfflineManifestEntry { FileId = "l1", Title = "Lines" } } };
            Directory.CreateDirectory(Path.Combine(_share, "pkg-unsigned"));
            File.WriteAllText(Path.Combine(_share, "pkg-unsigned", "manifest.json"), "{}");
            Directory.CreateDirectory(Path.Combine(_share, "no-manifest"));
            // The content key sidecar in the local Metadata folder, in the plain-JSON form DevContentKeyStore reads.
            Directory.CreateDirectory(Path.Combine(_store, "Metadata"));
            File.WriteAllText(Path.Combine(_store, "Metadata", "pkg-lan.devkeys.json"), "{\"Keys\":{\"l1\":\"" + Convert.ToBase64String(key) + "\"}}");

            Assert.True((await lan.CheckAvailabilityAsync()).IsAvailable);
            var item = Assert.Single(await lan.GetContentAsync());
            Assert.Equal(("pkg-lan", "l1", "Maths", true), (item.PackageId, item.FileId, item.Subject, item.HasDevContentKey));

            Assert.True(lan.TryGetContentKey(item, out var contentKey));
            using (var stream = encryption.CreateDecryptingStream(lan.OpenEncryptedStream(item), contentKey))
            using (var read = new MemoryStream())
            {
                stream.CopyTo(read);
                Assert.Equal(plain, read.ToArray());
            }
        }
    }
}
