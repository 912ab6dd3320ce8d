/*
 * Tests OfflineCatalogRepository against a real SQLite file. One test registers a package with two
 * items, reads them back with their fallbacks and default validity, and deletes them. The other
 * builds an older two-table schema by hand and checks that EnsureCreated adds the missing columns
 * while keeping the existing row. Each test instance gets its own temp folder, removed in Dispose.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using QuameTec.Application.DTOs;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Storage;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>OfflineCatalogRepository on a real SQLite file in a temp folder.</summary>
    public class OfflineCatalogRepositoryTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qt-catalog-" + Guid.NewGuid().ToString("N"));
        private readonly string _databasePath;
        private readonly OfflineCatalogRepository _repository;

        public OfflineCatalogRepositoryTests()
        {
            // The program's parameterless constructor resolves the path from OfflineStoragePaths
            // (per-user pointer file, else CommonApplicationData); the fixed-path constructor is
            // internal, so it is reached by reflection to keep the test in its own temp folder.
            _databasePath = Path.Combine(_folder, "Metadata", "catalog.sqlite");
            // The Metadata folder is not created here: the first test relies on the repository to
            // make it, while the second test creates it by hand.
            _repository = (OfflineCatalogRepository)Activator.CreateInstance(typeof(OfflineCatalogRepository),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { _databasePath }, null);
        }

        public void Dispose()
        {
            // Pooled connections can keep catalog.sqlite open, which would make deleting the
            // folder fail.
            SQLiteConnection.ClearAllPools();
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void RegisteredPackageIsReadBackAndDeleted()
        {
            var packagedAt = new DateTime(2026, 5, 30, 15, 19, 33, DateTimeKind.Utc);
            var manifest = new OfflineManifest { PackageId = "pkg-1", Title = "Physics", FormatVersion = 2, Subject = "Science", Chapter = "Optics", PackagedAtUtc = packagedAt };
            _repository.EnsureCreated();
            // The items are passed in reverse display order, and only f1 has its own chapter.
            _repository.RegisterImportedPackage(manifest, new[]
            {
                new OfflineContentItemDto { FileId = "f2", Title = "Lenses", LocalEncryptedFilePath = "content/f2.enc", SizeBytes = 20, Sha256 = "bb", DisplayOrder = 2 },
                new OfflineContentItemDto { FileId = "f1", Title = "Mirrors", LocalEncryptedFilePath = "content/f1.enc", SizeBytes = 10, Sha256 = "aa", DisplayOrder = 1, Chapter = "Reflection" },
            });

            var items = _repository.GetAllContent();
            // f1 (DisplayOrder 1) comes first although it was passed second, so GetAllContent
            // orders by display order, not by insertion.
            Assert.Equal(new[] { "f1", "f2" }, new[] { items[0].FileId, items[1].FileId });
            Assert.Equal("Reflection", items[0].Chapter);
            Assert.Equal("Optics", items[1].Chapter); // blank item chapter falls back to the manifest's
            Assert.Equal("Physics", items[1].PackageTitle);
            Assert.Equal("Science", items[1].Subject);
            Assert.Equal("content/f2.enc", items[1].LocalEncryptedFilePath);
            Assert.Equal("Active", items[1].Status);
            // No override: valid for one year from import.
            Assert.InRange(items[0].ValidUntilUtc, DateTime.UtcNow.AddYears(1).AddMinutes(-5), DateTime.UtcNow.AddYears(1));
            // DateTime equality compares ticks, so this holds only if the packaged time is stored
            // to the tick.
            Assert.Equal(packagedAt, _repository.GetInstalledPackagedAtUtc("pkg-1"));

            // The count returned is the package's two content rows.
            Assert.Equal(2, _repository.DeletePackage("pkg-1"));
            Assert.Empty(_repository.GetAllContent());
            Assert.Null(_repository.GetInstalledPackagedAtUtc("pkg-1"));
        }

        [Fact]
        public void EnsureCreatedAddsMissingColumnsToAnOlderCatalog()
        {
            // Opening the SQLite connection needs the folder to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(_databasePath));
            using (var connection = new SQLiteConnection("Data Source=" + _databasePath + ";Version=3;"))
            using (var cmd = connection.CreateCommand())
            {
                connection.Open();
                // This schema has no chapter, validity or packaged-at columns. The content row
                // takes its DurationSeconds and Status from the column defaults.
                cmd.CommandText = @"
                    CREATE TABLE ImportedPackages (PackageId TEXT PRIMARY KEY, Title TEXT NOT NULL, Version INTEGER NOT NULL, ImportedAtUtc TEXT NOT NULL);
                    CREATE TABLE OfflineContent (FileId TEXT PRIMARY KEY, PackageId TEXT NOT NULL, Title TEXT NOT NULL, RelativePath TEXT NOT NULL, SizeBytes INTEGER NOT NULL, Sha256 TEXT NOT NULL, DurationSeconds INTEGER NOT NULL DEFAULT 0, Status TEXT NOT NULL DEFAULT 'Active');
                    INSERT INTO ImportedPackages VALUES ('old', 'Old package', 1, '2020-01-01T00:00:00.0000000Z');
                    INSERT INTO OfflineContent (FileId, PackageId, Title, RelativePath, SizeBytes, Sha256) VALUES ('o1', 'old', 'Old file', 'content/o1.enc', 5, 'cc');";
                cmd.ExecuteNonQuery();
            }

            // Runs against tables that already exist, so it must add columns instead of recreating
            // the tables; the old row is still there afterwards.
            _repository.EnsureCreated();

            var item = Assert.Single(_repository.GetAllContent());
            Assert.Equal("o1", item.FileId);
            // The chapter of a migrated row reads as an empty string, not null.
            Assert.Equal("", item.Chapter);
            // The empty default of a migrated row reads as "no expiry".
            Assert.Equal(DateTime.MinValue, item.ValidUntilUtc);
            Assert.False(item.IsExpired);
            // The old package has no packaged time, so the lookup gives null, not a default date.
            Assert.Null(_repository.GetInstalledPackagedAtUtc("old"));
        }
    }
}
