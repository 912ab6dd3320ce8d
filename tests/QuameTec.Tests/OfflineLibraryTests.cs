/*
 * Each test builds the storage and service classes directly against the temp store from
 * OfflineStoreTestBase (_store, _root, _catalog, _pointer). It seeds packages with Register, runs
 * one operation, then inspects both the files on disk and the catalog rows. Lessons that must
 * really play are encrypted by WriteLesson with a random key, which is written into a per-package
 * sidecar under Metadata. Play then asks a provider for that key and the encrypted stream, and
 * decrypts the whole stream through the same EncryptionService. The LAN test records its share
 * folder in _share, so that Dispose can remove it after the base cleanup.
 */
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
using QuameTec.Infrastructure.Offline.License;
using QuameTec.Infrastructure.Offline.Providers;
using QuameTec.Infrastructure.Offline.Security;
using QuameTec.Infrastructure.Offline.Storage;
using QuameTec.Infrastructure.Offline.Usage;
using QuameTec.Infrastructure.Session;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>
    /// The offline library jobs on the program's own storage classes, built as ServiceRegistry builds them: playing an
    /// imported lesson (21), deleting packages (22), the storage folder (22/30), the usage report (29), a LAN share as
    /// content source (25) and forced logout (28). OfflineStoragePaths points at a temp store (OfflineStoreTestBase);
    /// file-path constructors that are internal are reached by reflection.
    /// </summary>
    [Collection("OfflineStorageLocation")]
    public class OfflineLibraryTests : OfflineStoreTestBase
    {
        /// <summary>
        /// The same instance encrypts in WriteLesson and decrypts in Play, so both directions of
        /// the round trip go through one service.
        /// </summary>
        private readonly EncryptionService _encryption = new EncryptionService(new IntegrityValidator());
        /// <summary>
        /// Set only by the LAN test once the share path is known. While it stays null, Dispose has
        /// nothing extra to delete.
        /// </summary>
        private string _share;

        public override void Dispose()
        {
            // Base cleanup runs first. The share folder is resolved relative to the working folder
            // rather than inside the temp store, so it needs its own deletion.
            base.Dispose();
            if (_share != null && Directory.Exists(_share)) Directory.Delete(_share, true);
        }

        /// <summary>Registers a package as UsbImportService leaves it: files under Content\{id}\content, rows in the catalog.</summary>
        private void Register(string packageId, string subject, params string[] fileIds)
        {
            // Subject feeds the per-subject grouping in the usage report. The package title
            // becomes, for example, "Maths pack".
            var manifest = new OfflineManifest { PackageId = packageId, Title = subject + " pack", Board = "State", Medium = "English", Standard = "9th", Subject = subject };
            // For each id this writes a small plain-text file and builds a catalog item whose
            // DisplayOrder is the id's position in fileIds. So a1 gets 0 and a2 gets 1.
            var items = fileIds.Select((id, i) =>
            {
                var path = Path.Combine(_store, "Content", packageId, "content", id + ".hrenc");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "cipher " + id);
                return new OfflineContentItemDto { FileId = id, Title = "Lesson " + id, LocalEncryptedFilePath = path, DisplayOrder = i };
            }).ToList();
            // Registered through the overload that takes no validity end time.
            _catalog.RegisterImportedPackage(manifest, items);
        }

        private static T Create<T>(Type type, params object[] args)
        {
            // NonPublic instance binding reaches the internal constructors. The args must match
            // one constructor's parameter types, otherwise CreateInstance throws
            // MissingMethodException.
            return (T)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, args, null);
        }

        /// <summary>Encrypts a lesson to <paramref name="path"/> and puts its key in the package's key sidecar, in the plain-JSON form DevContentKeyStore reads.</summary>
        private byte[] WriteLesson(string path, string packageId, string fileId)
        {
            var plain = Encoding.UTF8.GetBytes("lesson video " + fileId);
            // Each call draws a fresh random 32-byte key, so every lesson written has its own key.
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            using (var output = File.Create(path)) _encryption.Encrypt(new MemoryStream(plain), output, key);
            Directory.CreateDirectory(Path.Combine(_store, "Metadata"));
            // The sidecar is rewritten whole and holds only this file's key. Writing a second
            // lesson for the same package would therefore replace the first lesson's key.
            File.WriteAllText(Path.Combine(_store, "Metadata", packageId + ".devkeys.json"), "{\"Keys\":{\"" + fileId + "\":\"" + Convert.ToBase64String(key) + "\"}}");
            return plain;
        }

        /// <summary>What PlayOfflineContent (ShellViewModel.OfflinePlaybackAndLearn) hands the player: the provider's stream, decrypted with the item's key.</summary>
        private byte[] Play(IContentProvider provider, OfflineContentItemDto item)
        {
            // Fails the test outright if the provider cannot supply a key for the item.
            Assert.True(provider.TryGetContentKey(item, out var key));
            using (var stream = _encryption.CreateDecryptingStream(provider.OpenEncryptedStream(item), key))
            using (var read = new MemoryStream())
            {
                // Reads the decrypting stream to the end, so the full plaintext is compared and
                // not just a first buffer.
                stream.CopyTo(read);
                return read.ToArray();
            }
        }

        /// <summary>
        /// Records, in order, each percentage reported while packages are deleted.
        /// </summary>
        private sealed class Recorder : IProgress<int>
        {
            public readonly List<int> Reports = new List<int>();
            public void Report(int value) { Reports.Add(value); }
        }

        [Fact]
        public async Task DeletingPackagesRemovesTheirFilesAndCatalogRowsOnly()
        {
            // The key store is only passed through here, since these packages have no key
            // sidecars.
            IOfflineContentManager manager = new OfflineContentManager(_catalog, new DevContentKeyStore());
            Register("pkg-a", "Maths", "a1", "a2");
            Register("pkg-b", "Science", "b1");
            var listed = await manager.GetImportedContentAsync();
            // StorageFolderPath is the folder that holds the item's file, which is the package's
            // content folder, not the file itself.
            Assert.Equal(Path.Combine(_store, "Content", "pkg-a", "content"), listed.Single(i => i.FileId == "a2").StorageFolderPath);

            // A blank id is dropped; a package whose folder is already gone still loses its rows.
            var progress = new Recorder();
            // Three ids are passed: one registered package, one whitespace-only id, and one never
            // registered and with no folder on disk.
            var result = await manager.DeletePackagesAsync(new[] { "pkg-a", " ", "pkg-gone" }, progress);

            // pkg-gone counts as deleted even though it had no folder, and no id is reported as
            // failed.
            Assert.Equal(new[] { "pkg-a", "pkg-gone" }, result.DeletedPackageIds.ToArray());
            Assert.Empty(result.FailedPackageIds);
            // Progress covers the two non-blank ids: 0 before the first, 50 after one of the two,
            // and 100 after both.
            Assert.Equal(new[] { 0, 50, 100 }, progress.Reports.ToArray());
            Assert.False(Directory.Exists(Path.Combine(_store, "Content", "pkg-a")));
            // pkg-b's file and its catalog row stay untouched.
            Assert.True(File.Exists(Path.Combine(_store, "Content", "pkg-b", "content", "b1.hrenc")));
            Assert.Equal(new[] { "b1" }, (await manager.GetImportedContentAsync()).Select(i => i.FileId).ToArray());
        }

        [Fact]
        public void NewStorageFolderTakesTheCatalogAlongAndAnUnusableOneIsRefused()
        {
            // Built with the default constructor, so it reads and writes the pointer file that the
            // base class has redirected to the temp store.
            IOfflineStorageLocationService location = new OfflineStorageLocationService();
            Register("pkg-a", "Maths", "a1");
            Assert.Equal(_store, location.GetCurrentLocation().Path);
            Assert.True(location.GetCurrentLocation().IsWritable);

            // A whitespace-only path is refused as not writable.
            Assert.False(location.SetLocation("  ").IsWritable);
            // This path already exists as a file, so it cannot serve as a folder and the write
            // check fails.
            var blocker = Path.Combine(_root, "a-file");
            File.WriteAllText(blocker, "not a folder");
            var refused = location.SetLocation(blocker);
            Assert.False(refused.IsWritable);
            Assert.StartsWith("Could not write to this folder", refused.Message);
            // A refusal leaves the pointer file still naming the old store.
            Assert.Equal(_store, File.ReadAllText(_pointer));

            var moved = Path.Combine(_root, "moved");
            // The pointer then holds the path without the trailing separator, so the separator is
            // trimmed before saving.
            Assert.True(location.SetLocation(moved + Path.DirectorySeparatorChar).IsWritable);
            Assert.Equal(moved, File.ReadAllText(_pointer));
            // After the move the catalog database sits under the new folder's Metadata. A
            // repository created afterwards, with no arguments, reads a1 from there.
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
            // The usage service is built on the same catalog repository that the packages are
            // registered in.
            IUsageTrackingService usage = new UsageTrackingService(_catalog);
            // Prepares the usage storage before anything is recorded. With nothing recorded yet,
            // the status reads Never Used.
            usage.EnsureCreated();
            Assert.Equal("Never Used", usage.GetUsageReport().UsageStatus);
            Register("pkg-a", "Maths", "a1", "a2");
            Register("pkg-b", "Science", "b1");
            var items = _catalog.GetAllContent();

            // What the view model does at start and around each offline play (ShellViewModel.Constructor / .OfflinePlaybackAndLearn).
            usage.RecordAppLaunch();
            usage.RecordContentStarted(items.Single(i => i.FileId == "a1"));
            // a1 is played twice: 120 s completed, then 30 s not completed. That sums to 150 s
            // over two sessions, and a1 still counts as completed because one session finished.
            usage.RecordContentEnded("a1", 120, true);
            usage.RecordContentStarted(items.Single(i => i.FileId == "a1"));
            usage.RecordContentEnded("a1", 30, false);
            usage.RecordContentStarted(items.Single(i => i.FileId == "b1"));
            // b1 ends with -5 s and is reported with 0 seconds and not completed.
            usage.RecordContentEnded("b1", -5, true);
            // a2 ends without ever being started, and no usage entry appears for it, so
            // ContentUsage holds only a1 and b1.
            usage.RecordContentEnded("a2", 60, true);

            var report = usage.GetUsageReport();
            // The single app launch gives one session. b1 was the last lesson started, so its
            // title and subject are reported as the latest.
            Assert.Equal((1, "Active", "Lesson b1", "Science"), (report.TotalSessions, report.UsageStatus, report.LastContentTitle, report.LastSubject));
            var a1 = report.ContentUsage.Single(c => c.FileId == "a1");
            Assert.Equal((2, 150L, true), (a1.Sessions, a1.TimeSpentSeconds, a1.Completed));
            var b1 = report.ContentUsage.Single(c => c.FileId == "b1");
            Assert.Equal((1, 0L, false), (b1.Sessions, b1.TimeSpentSeconds, b1.Completed));
            Assert.Equal(2, report.ContentUsage.Count);
            // Totals work out as 150 s of learning (a1's 120 + 30 plus b1's 0), two lessons
            // started and one completed.
            Assert.Equal((150L, 2, 1), (report.TotalLearningTimeSeconds, report.ContentStartedCount, report.ContentCompletedCount));
            var maths = report.SubjectSummaries.Single(s => s.Subject == "Maths");
            // Maths has two registered lessons, but only a1 was watched and completed, and all 150
            // s were spent on it.
            Assert.Equal((2, 1, 1, 150L), (maths.TotalContentCount, maths.WatchedContentCount, maths.CompletedContentCount, maths.TimeSpentSeconds));
            var science = report.SubjectSummaries.Single(s => s.Subject == "Science");
            Assert.Equal((1, 1, 0), (science.TotalContentCount, science.WatchedContentCount, science.CompletedContentCount));
        }

        /// <summary>Stands in front of the manifest-signature check: only the folders it names count as signed.</summary>
        private sealed class SignedFolders : IPackageValidator
        {
            /// <summary>
            /// Keyed by folder name: a package folder counts as signed only if its last path
            /// segment is a key in this dictionary.
            /// </summary>
            public readonly Dictionary<string, OfflineManifest> Manifests = new Dictionary<string, OfflineManifest>();
            public PackageValidationResultDto ValidateStructureAndSignature(string packageRootFolder)
            {
                // For an unknown folder, TryGetValue leaves manifest null, which produces the
                // refusal below.
                Manifests.TryGetValue(Path.GetFileName(packageRootFolder), out var manifest);
                return new PackageValidationResultDto { IsValid = manifest != null, Manifest = manifest, ErrorMessage = manifest == null ? "signature verification failed" : null };
            }
            public PackageValidationResultDto VerifyContentFileHashes(string packageRootFolder, OfflineManifest manifest) { throw new NotSupportedException(); }
        }

        [Fact]
        public async Task LanShareListsSignedPackagesAndPlaysTheirLessons()
        {
            // The configuration file and the credential file both go into the temp root through
            // the internal path constructor.
            var lanConfig = Create<ILanConfigurationService>(typeof(LanConfigurationService), Path.Combine(_root, "lan-config.json"), Path.Combine(_root, "lan-credential.bin"));
            var validator = new SignedFolders();
            IContentProvider lan = new LanContentProvider(lanConfig, new NetworkShareConnector(), validator, new DevContentKeyStore());

            // Until a configuration has been saved, the provider reports itself unavailable and
            // lists no content.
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
            // SharedFolderPath is read back from the saved configuration and made absolute, so the
            // test can create folders there directly.
            _share = Path.GetFullPath(lanConfig.GetConfiguration().SharedFolderPath);
            // The share is configured but its folder does not exist yet, so the availability check
            // reports it as not found.
            var missing = await lan.CheckAvailabilityAsync();
            Assert.False(missing.IsAvailable);
            Assert.Contains("was not found", missing.Message);

            Directory.CreateDirectory(Path.Combine(_share, "pkg-lan"));
            // The manifest body is just empty JSON, because the stub validator supplies the
            // manifest by folder name.
            File.WriteAllText(Path.Combine(_share, "pkg-lan", "manifest.json"), "{}");
            // The content key goes in the local Metadata folder.
            var plain = WriteLesson(Path.Combine(_share, "pkg-lan", "l1.hrenc"), "pkg-lan", "l1");
            // Only pkg-lan is signed. pkg-unsigned has a manifest.json but no entry in the stub,
            // and no-manifest has no manifest.json, so neither contributes content.
            validator.Manifests["pkg-lan"] = new OfflineManifest { PackageId = "pkg-lan", Title = "Maths pack", Subject = "Maths", Files = new[] { new OfflineManifestEntry { FileId = "l1", Title = "Lines" } } };
            Directory.CreateDirectory(Path.Combine(_share, "pkg-unsigned"));
            File.WriteAllText(Path.Combine(_share, "pkg-unsigned", "manifest.json"), "{}");
            Directory.CreateDirectory(Path.Combine(_share, "no-manifest"));

            Assert.True((await lan.CheckAvailabilityAsync()).IsAvailable);
            // Exactly one item comes back, from the single file entry of the only signed package.
            // HasDevContentKey is true because the sidecar written by WriteLesson holds l1's key.
            var item = Assert.Single(await lan.GetContentAsync());
            Assert.Equal(("pkg-lan", "l1", "Maths", true), (item.PackageId, item.FileId, item.Subject, item.HasDevContentKey));
            // The encrypted stream is opened from the share folder, while the key comes from the
            // local Metadata sidecar.
            Assert.Equal(plain, Play(lan, item));
        }

        [Fact]
        public async Task ImportedLessonPlaysBackThroughTheLocalProvider()
        {
            var keys = new DevContentKeyStore();
            // One DevContentKeyStore instance is shared by the manager and the provider.
            IContentProvider local = new LocalContentProvider(new OfflineContentManager(_catalog, keys), keys);
            Register("pkg-a", "Maths", "a1");
            // Overwrites the plain file that Register wrote with real ciphertext, and writes the
            // key sidecar for pkg-a.
            var plain = WriteLesson(Path.Combine(_store, "Content", "pkg-a", "content", "a1.hrenc"), "pkg-a", "a1");

            // The only catalog item decrypts back to exactly the plaintext bytes that were
            // encrypted.
            Assert.Equal(plain, Play(local, Assert.Single(await local.GetContentAsync())));
        }

        [Fact]
        public async Task ForcedLogoutDeletesPackagesAndClearsCredentialLicenceAndUsage()
        {
            IOfflineContentManager manager = new OfflineContentManager(_catalog, new DevContentKeyStore());
            IOfflineCredentialStore credential = new FileOfflineCredentialStore(Path.Combine(_root, "offline-session.json"));
            // The device key and the licence file are both placed in the temp root through the
            // internal path constructors.
            var keys = Create<IKeyManager>(typeof(KeyManager), new IntegrityValidator(), Path.Combine(_root, "device.key"));
            var licences = Create<ILicenseManager>(typeof(LicenseManager), keys, Path.Combine(_root, "device.lic"));
            IUsageTrackingService usage = new UsageTrackingService(_catalog);
            usage.EnsureCreated();
            Register("pkg-a", "Maths", "a1");
            // Saves a successful login, so that Clear has something to remove.
            credential.Save(new AuthResultDto { IsSuccess = true, AccessToken = "tok" });
            // Bound to another device, so a licence left behind reads as Tampered without reaching the signature check.
            licences.PersistLicense(new OfflineLicense { LicenseId = "L-1", DeviceId = "another-device", AllowedPackageIds = new[] { "pkg-a" } });
            usage.RecordContentStarted(_catalog.GetAllContent().Single());
            usage.RecordContentEnded("a1", 60, true);

            // ForcedLogoutAsync (ShellViewModel.OfflineLibraryAndImport) with "delete offline packages" ticked, in its order.
            var packageIds = (await manager.GetImportedContentAsync()).Select(i => i.PackageId).Distinct().ToList();
            // The deletion's progress reports are recorded but not checked here.
            await manager.DeletePackagesAsync(packageIds, new Recorder());
            credential.Clear();
            licences.ClearLicense();
            usage.ClearUsageHistory();

            Assert.Empty(await manager.GetImportedContentAsync());
            Assert.False(Directory.Exists(Path.Combine(_store, "Content", "pkg-a")));
            Assert.Null(credential.Load());
            // Once the licence file is cleared, auto-login reports Missing rather than Tampered.
            Assert.Equal("Missing", licences.CheckAutoLogin().Status);
            var report = usage.GetUsageReport();
            // Clearing the usage history returns the report to its never-used state, with no
            // per-lesson entries.
            Assert.Equal(("Never Used", 0), (report.UsageStatus, report.ContentUsage.Count));
        }
    }
}
