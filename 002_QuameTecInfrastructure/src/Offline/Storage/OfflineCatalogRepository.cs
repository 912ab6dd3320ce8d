/*
 * Stores the offline catalog in a SQLite file: imported packages, the content files each package
 * brought, playback history and a per-subject cache of the content hierarchy. Every public method
 * opens its own short-lived connection through OpenConnection, which resolves the database path,
 * creates its folder if missing and, on the first connection to a given path, runs CreateSchema
 * and the column migrations before remembering that path in _schemaEnsuredForPath. Writes that
 * touch several rows run inside one transaction that is committed only after every statement has
 * succeeded. Timestamps are written as round-trip "o" strings and parsed back with
 * DateTimeStyles.RoundtripKind. EnsureCreated is the startup entry point, retrying the first open
 * while the file is busy or locked.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Diagnostics;

namespace QuameTec.Infrastructure.Offline.Storage
{
    /// <summary>
    /// SQLite-backed <see cref="IOfflineCatalogRepository"/>. Persists imported package and content
    /// metadata, playback history and the cached content hierarchy via ADO.NET.
    ///
    /// The parameterless constructor resolves the database path LIVE on every call rather than
    /// capturing it once at construction, so a newly applied offline storage location is used by
    /// newly-opened connections without needing an app restart. Moving to a new path triggers a
    /// fresh <see cref="CreateSchema"/> call there, idempotent (<c>CREATE TABLE IF NOT EXISTS</c>)
    /// and a no-op once that specific path has already been checked this session
    /// (<see cref="_schemaEnsuredForPath"/>).
    /// </summary>
    public sealed class OfflineCatalogRepository : IOfflineCatalogRepository
    {
        /// <summary>
        /// Null selects the live-resolved path; only the internal constructor sets a value, and it
        /// is never changed afterwards.
        /// </summary>
        private readonly string _fixedDatabasePath;

        /// <summary>Default constructor: the database path is resolved live from the offline root
        /// config on every call (not captured here).</summary>
        public OfflineCatalogRepository()
        {
            // Leaving this null makes CurrentDatabasePath fall through to DefaultDatabasePath on
            // every call, and it also lets EnsureCreated run the legacy metadata import.
            _fixedDatabasePath = null;
        }

        /// <summary>Opens the database at a fixed path instead of the live-resolved one.</summary>
        internal OfflineCatalogRepository(string databasePath)
        {
            // Null, empty and whitespace-only paths are all rejected here, so CurrentDatabasePath
            // can rely on a non-null fixed path meaning a usable one.
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("databasePath");
            _fixedDatabasePath = databasePath;
        }

        /// <summary>
        /// The ?? means a fixed path always wins; otherwise the path is recomputed on each call, so
        /// two calls can return different files if the offline root changes in between.
        /// </summary>
        private string CurrentDatabasePath()
        {
            return _fixedDatabasePath ?? DefaultDatabasePath();
        }

        /// <summary>Resolves the CURRENT catalog database path from the live offline root config.</summary>
        internal static string DefaultDatabasePath()
        {
            // Nothing is cached here: each call asks OfflineStoragePaths for the metadata root
            // again and appends the fixed file name catalog.sqlite.
            return Path.Combine(OfflineStoragePaths.MetadataRoot(), "catalog.sqlite");
        }

        /// <summary>
        /// Creates/migrates the catalog database, retrying with a short, growing delay when the
        /// database is transiently busy or locked. Any other <see cref="SQLiteException"/>, or a lock
        /// that persists past the last attempt, is rethrown.
        /// </summary>
        public void EnsureCreated()
        {
            // Legacy metadata import on first use. Not for the fixed-path instance.
            if (_fixedDatabasePath == null)
            {
                // Runs before the retry loop and outside its try block, so any exception it throws
                // propagates straight to the caller without a retry.
                OfflineStoragePaths.MigrateMetadataIfNeeded(OfflineStoragePaths.DefaultBaseRoot(),
                    OfflineStoragePaths.BaseRoot());
            }

            // With four attempts there are at most three sleeps (500, 1000 and 1500 ms, 3 seconds
            // in total); the fourth failure is rethrown.
            const int maxAttempts = 4;
            // Attempts are counted from 1 so that the attempt number can be used directly as the
            // delay multiplier and in the log message.
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // On success the method returns at once; the loop only continues when a catch
                    // below decides the error is transient.
                    EnsureCreatedOnce();
                    return;
                }
                catch (SQLiteException ex)
                {
                    // A bare throw keeps the original stack trace; both the final attempt and any
                    // non-lock error such as a corrupt or unreadable file end up here.
                    if (attempt >= maxAttempts || !IsLockContention(ex))
                        throw;
                    // Only retried failures are logged here; the final failure is left for the
                    // caller to handle or log.
                    AppErrorLog.LogException("OfflineCatalog", "EnsureCreated hit a locked database on attempt " + attempt + "/" + maxAttempts + " - retrying after a short delay.", ex);
                    // The delay grows linearly with the attempt number: attempt 1 waits 500 ms,
                    // attempt 2 waits 1000 ms, attempt 3 waits 1500 ms.
                    System.Threading.Thread.Sleep(500 * attempt);
                }
            }
        }

        /// <summary>
        /// Only the Busy and Locked result codes count as contention worth waiting out; every other
        /// SQLite error code is treated as permanent by EnsureCreated.
        /// </summary>
        private static bool IsLockContention(SQLiteException ex)
        {
            return ex.ResultCode == SQLiteErrorCode.Busy
                || ex.ResultCode == SQLiteErrorCode.Locked;
        }

        private void EnsureCreatedOnce()
        {
            // Because _schemaEnsuredForPath is assigned only after CreateSchema returns, a retry
            // after a lock failure runs the schema step again rather than skipping it.
            using (OpenConnection())
            {
                // OpenConnection() already creates the schema (CreateSchema is CREATE TABLE IF NOT
                // EXISTS) and handles the one-time-per-path check - this using-block just disposes
                // the connection and lets any exception propagate to EnsureCreated's retry loop.
            }
        }

        /// <summary>
        /// Callers reach this only through OpenConnection, once per distinct path; every statement
        /// is guarded by IF NOT EXISTS, so running it against an up-to-date file changes nothing.
        /// </summary>
        private static void CreateSchema(SQLiteConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS ImportedPackages (
                        PackageId TEXT PRIMARY KEY,
                        Title TEXT NOT NULL,
                        Version INTEGER NOT NULL,
                        ImportedAtUtc TEXT NOT NULL,
                        Board TEXT NOT NULL DEFAULT '',
                        Medium TEXT NOT NULL DEFAULT '',
                        Standard TEXT NOT NULL DEFAULT '',
                        Subject TEXT NOT NULL DEFAULT '',
                        Chapter TEXT NOT NULL DEFAULT '',
                        ValidUntilUtc TEXT NOT NULL DEFAULT '',
                        ValidFromUtc TEXT NOT NULL DEFAULT '',
                        PackagedAtUtc TEXT NOT NULL DEFAULT ''
                    );

                    CREATE TABLE IF NOT EXISTS OfflineContent (
                        FileId TEXT PRIMARY KEY,
                        PackageId TEXT NOT NULL REFERENCES ImportedPackages(PackageId),
                        Title TEXT NOT NULL,
                        RelativePath TEXT NOT NULL,
                        SizeBytes INTEGER NOT NULL,
                        Sha256 TEXT NOT NULL,
                        DurationSeconds INTEGER NOT NULL DEFAULT 0,
                        Status TEXT NOT NULL DEFAULT 'Active',
                        Chapter TEXT NOT NULL DEFAULT '',
                        DisplayOrder INTEGER NOT NULL DEFAULT 0
                    );

                    -- Not populated yet - Phase 6 (LicenseManager) doesn't exist.
                    CREATE TABLE IF NOT EXISTS License (
                        LicenseId TEXT PRIMARY KEY,
                        UserId TEXT NOT NULL,
                        DeviceId TEXT NOT NULL,
                        IssuedAtUtc TEXT NOT NULL,
                        ExpiresAtUtc TEXT NOT NULL,
                        SchemaVersion INTEGER NOT NULL,
                        IsActive INTEGER NOT NULL DEFAULT 1
                    );

                    CREATE TABLE IF NOT EXISTS PlaybackHistory (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FileId TEXT NOT NULL REFERENCES OfflineContent(FileId),
                        PlayedAtUtc TEXT NOT NULL,
                        PositionSeconds INTEGER,
                        Completed INTEGER NOT NULL DEFAULT 0
                    );

                    -- Diagnostic mirror, not yet populated by anything (no periodic re-verify job).
                    CREATE TABLE IF NOT EXISTS ContentStatus (
                        FileId TEXT PRIMARY KEY REFERENCES OfflineContent(FileId),
                        LastVerifiedUtc TEXT,
                        LastError TEXT
                    );

                    -- Local mirror of the live server's real content hierarchy, refreshed (per
                    -- Subject, full replace) every time Sync Now / the automatic Master Mode sync
                    -- runs - see ShellViewModel.SyncOfflineHierarchyCoreAsync. Kept for reuse
                    -- without another API round-trip; not currently read back by anything beyond
                    -- the sync that wrote it, but available directly via SaveHierarchyCache/
                    -- GetHierarchyCache for future consumers.
                    CREATE TABLE IF NOT EXISTS HierarchyCache (
                        TopicId TEXT PRIMARY KEY,
                        Subject TEXT NOT NULL,
                        Chapter TEXT NOT NULL,
                        TopicName TEXT NOT NULL,
                        DisplayOrder INTEGER NOT NULL,
                        SyncedAtUtc TEXT NOT NULL
                    );";
                cmd.ExecuteNonQuery();

                // Add newer columns onto an EXISTING database file (created before they were
                // introduced) - CREATE TABLE IF NOT EXISTS alone never adds columns to a table that
                // already exists with a different column set, so without this an upgrade would
                // throw "no such column" on the first query that uses them.
                MigrateAddImportedPackagesColumnsIfMissing(connection);
                // The OfflineContent migration runs second, but the two are independent; each
                // reads its own table's columns before altering it.
                MigrateAddOfflineContentColumnsIfMissing(connection);
            }
        }

        /// <summary>
        /// Compares the live column list of ImportedPackages with the eight columns added after the
        /// table's first version and adds only the ones that are absent.
        /// </summary>
        private static void MigrateAddImportedPackagesColumnsIfMissing(SQLiteConnection connection)
        {
            // The set is case-insensitive because SQLite treats column names case-insensitively,
            // so a column stored as "board" still counts as present for "Board".
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(ImportedPackages);";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        existing.Add(reader.GetString(reader.GetOrdinal("name")));
                }
            }

            // Only executes an ALTER TABLE when a column is genuinely missing.
            var columns = new[]
            {
                new { Name = "Board", Definition = "TEXT NOT NULL DEFAULT ''" },
                new { Name = "Medium", Definition = "TEXT NOT NULL DEFAULT ''" },
                new { Name = "Standard", Definition = "TEXT NOT NULL DEFAULT ''" },
                new { Name = "Subject", Definition = "TEXT NOT NULL DEFAULT ''" },
                new { Name = "Chapter", Definition = "TEXT NOT NULL DEFAULT ''" },
                new { Name = "ValidUntilUtc", Definition = "TEXT NOT NULL DEFAULT ''" },
                new { Name = "ValidFromUtc", Definition = "TEXT NOT NULL DEFAULT ''" },
                new { Name = "PackagedAtUtc", Definition = "TEXT NOT NULL DEFAULT ''" },
            };

            // Example: a file whose table has only PackageId, Title, Version and ImportedAtUtc
            // gets all eight ALTER statements; a file created by the current CreateSchema gets
            // none.
            foreach (var column in columns)
            {
                if (existing.Contains(column.Name))
                    continue;

                using (var alterCmd = connection.CreateCommand())
                {
                    // The column names and definitions come only from the fixed array above, and
                    // identifiers cannot be passed as SQL parameters, so they are formatted into
                    // the text.
                    alterCmd.CommandText = string.Format(
                        "ALTER TABLE ImportedPackages ADD COLUMN {0} {1};", column.Name, column.Definition);
                    // Each ALTER runs as a separate statement; SQLite fills the new column with
                    // its default for every existing row.
                    alterCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Same approach as the ImportedPackages migration, but the two OfflineContent columns are
        /// checked one by one rather than through an array.
        /// </summary>
        private static void MigrateAddOfflineContentColumnsIfMissing(SQLiteConnection connection)
        {
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                // Reads the current columns of OfflineContent; the set is empty only if the table
                // does not exist, which CreateSchema has already ruled out.
                cmd.CommandText = "PRAGMA table_info(OfflineContent);";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        existing.Add(reader.GetString(reader.GetOrdinal("name")));
                }
            }

            // An existing database predating these columns simply gets the empty-string/0 default
            // back-filled by ALTER TABLE, no data loss.
            if (!existing.Contains("Chapter"))
            {
                // Existing rows get Chapter = '', which GetAllContent then returns as an empty
                // chapter.
                using (var alterCmd = connection.CreateCommand())
                {
                    alterCmd.CommandText = @"ALTER TABLE OfflineContent ADD COLUMN Chapter TEXT NOT NULL DEFAULT '';";
                    alterCmd.ExecuteNonQuery();
                }
            }

            // Checked separately from Chapter, so a file that already has Chapter but not
            // DisplayOrder gets only this ALTER.
            if (!existing.Contains("DisplayOrder"))
            {
                using (var alterCmd = connection.CreateCommand())
                {
                    alterCmd.CommandText = @"ALTER TABLE OfflineContent ADD COLUMN DisplayOrder INTEGER NOT NULL DEFAULT 0;";
                    // Existing rows get DisplayOrder 0, so in GetAllContent they sort by FileId
                    // within their package until ApplyHierarchyOrdering assigns real positions.
                    alterCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Upserts one package row and one row per content item inside a single transaction, so a
        /// failure leaves neither half of the import stored.
        /// </summary>
        public void RegisterImportedPackage(
            OfflineManifest manifest,
            IList<OfflineContentItemDto> contentItems,
            DateTime? validUntilUtcOverride = null,
            DateTime? validFromUtcOverride = null)
        {
            // The checks run before any connection is opened, so invalid arguments never touch the
            // database.
            if (manifest == null)
                throw new ArgumentNullException("manifest");
            if (string.IsNullOrWhiteSpace(manifest.PackageId))
                throw new ArgumentException("manifest.PackageId");
            // An empty list is allowed: the package row is still written, but with no content
            // rows.
            if (contentItems == null)
                throw new ArgumentNullException("contentItems");

            var packageId = manifest.PackageId;
            var title = manifest.Title;
            var version = manifest.FormatVersion;
            // One timestamp is taken here and used for ImportedAtUtc and for the default expiry,
            // so the two stay exactly one year apart.
            var nowUtc = DateTime.UtcNow;
            // Without an override the package expires one year after the moment of this import.
            var validUntilUtc = validUntilUtcOverride ?? nowUtc.AddYears(1);
            // No validity start supplied: stored as DateTime.MinValue.
            var validFromUtc = validFromUtcOverride ?? DateTime.MinValue;

            // If any insert throws, the transaction is disposed without Commit and rolled back,
            // removing the package row together with any items already inserted.
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // INSERT OR REPLACE on the PackageId key means a re-import overwrites the row
                    // and resets ImportedAtUtc to now; content rows whose FileId is not in the new
                    // list stay where they are.
                    cmd.CommandText = @"INSERT OR REPLACE INTO ImportedPackages (PackageId, Title, Version, ImportedAtUtc, Board, Medium, Standard, Subject, Chapter, ValidUntilUtc, ValidFromUtc, PackagedAtUtc) VALUES (@packageId, @title, @version, @importedAtUtc, @board, @medium, @standard, @subject, @chapter, @validUntilUtc, @validFromUtc, @packagedAtUtc);";
                    cmd.Parameters.AddWithValue("@packageId", packageId);
                    cmd.Parameters.AddWithValue("@title", title ?? string.Empty);
                    cmd.Parameters.AddWithValue("@version", version);
                    // The "o" format is the round-trip ISO 8601 pattern; GetAllContent and
                    // GetInstalledPackagedAtUtc parse it back with RoundtripKind.
                    cmd.Parameters.AddWithValue("@importedAtUtc", nowUtc.ToString("o"));
                    cmd.Parameters.AddWithValue("@board", manifest.Board ?? string.Empty);
                    cmd.Parameters.AddWithValue("@medium", manifest.Medium ?? string.Empty);
                    cmd.Parameters.AddWithValue("@standard", manifest.Standard ?? string.Empty);
                    cmd.Parameters.AddWithValue("@subject", manifest.Subject ?? string.Empty);
                    cmd.Parameters.AddWithValue("@chapter", manifest.Chapter ?? string.Empty);
                    cmd.Parameters.AddWithValue("@validUntilUtc", validUntilUtc.ToString("o"));
                    // With no override this writes DateTime.MinValue as
                    // "0001-01-01T00:00:00.0000000" with no zone suffix, since MinValue has
                    // DateTimeKind.Unspecified.
                    cmd.Parameters.AddWithValue("@validFromUtc", validFromUtc.ToString("o"));
                    // Stored so that GetInstalledPackagedAtUtc can later report when the installed
                    // copy of this package was built.
                    cmd.Parameters.AddWithValue("@packagedAtUtc", manifest.PackagedAtUtc.ToString("o"));
                    cmd.ExecuteNonQuery();
                }

                // Items are inserted in list order with one command each, all sharing the
                // transaction opened above.
                foreach (var item in contentItems)
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        // FileId is the key, so an item whose FileId already exists, even under
                        // another package, is replaced and reassigned to this package.
                        cmd.CommandText = @"INSERT OR REPLACE INTO OfflineContent (FileId, PackageId, Title, RelativePath, SizeBytes, Sha256, DurationSeconds, Status, Chapter, DisplayOrder) VALUES (@fileId, @packageId, @title, @relativePath, @sizeBytes, @sha256, @durationSeconds, @status, @chapter, @displayOrder);";
                        cmd.Parameters.AddWithValue("@fileId", item.FileId);
                        cmd.Parameters.AddWithValue("@packageId", packageId);
                        cmd.Parameters.AddWithValue("@title", item.Title ?? string.Empty);
                        // The RelativePath column holds the DTO's LocalEncryptedFilePath;
                        // GetAllContent maps it back to the same property.
                        cmd.Parameters.AddWithValue("@relativePath", item.LocalEncryptedFilePath ?? string.Empty);
                        cmd.Parameters.AddWithValue("@sizeBytes", item.SizeBytes);
                        cmd.Parameters.AddWithValue("@sha256", item.Sha256 ?? string.Empty);
                        cmd.Parameters.AddWithValue("@durationSeconds", item.DurationSeconds);
                        // Every newly imported item starts with the status Active, whatever status
                        // the incoming DTO carries.
                        cmd.Parameters.AddWithValue("@status", "Active");
                        // Fall back to the manifest-level chapter when the per-file DTO's own
                        // chapter is blank.
                        cmd.Parameters.AddWithValue(
                            "@chapter",
                            !string.IsNullOrWhiteSpace(item.Chapter) ? item.Chapter : (manifest.Chapter ?? string.Empty));
                        // DisplayOrder is copied as given; ApplyHierarchyOrdering can overwrite it
                        // later without re-importing.
                        cmd.Parameters.AddWithValue("@displayOrder", item.DisplayOrder);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Nothing becomes visible to other connections until this commit, which happens
                // only after the package row and every item row have been written.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns null for a blank id, an unknown package, an empty stored value (the default for
        /// migrated rows) or text that does not parse as a date.
        /// </summary>
        public DateTime? GetInstalledPackagedAtUtc(string packageId)
        {
            if (string.IsNullOrWhiteSpace(packageId))
                return null;

            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT PackagedAtUtc FROM ImportedPackages WHERE PackageId = @packageId;";
                cmd.Parameters.AddWithValue("@packageId", packageId);
                // ExecuteScalar gives null when no row matches, and the as-cast also yields null
                // for a non-text value, so every such case lands in the blank check below.
                var scalar = cmd.ExecuteScalar() as string;
                if (string.IsNullOrWhiteSpace(scalar))
                    return null;
                // RoundtripKind keeps the kind written by "o": a trailing "Z" parses back as
                // DateTimeKind.Utc and text with no suffix as Unspecified.
                return DateTime.TryParse(scalar, null, DateTimeStyles.RoundtripKind, out var value) ? value : (DateTime?)null;
            }
        }

        /// <summary>
        /// Returns the number of content rows removed, not package rows: a package with three files
        /// returns 3, and one with no files returns 0 even though its package row is still deleted.
        /// </summary>
        public int DeletePackage(string packageId)
        {
            if (string.IsNullOrWhiteSpace(packageId))
                return 0;

            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                int deleted;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    // Content rows are deleted before their package row because
                    // OfflineContent.PackageId references ImportedPackages.
                    cmd.CommandText = "DELETE FROM OfflineContent WHERE PackageId = @packageId;";
                    cmd.Parameters.AddWithValue("@packageId", packageId);
                    // Only this count is kept; the package delete below is executed without
                    // recording its result.
                    deleted = cmd.ExecuteNonQuery();
                }

                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = "DELETE FROM ImportedPackages WHERE PackageId = @packageId;";
                    cmd.Parameters.AddWithValue("@packageId", packageId);
                    // PlaybackHistory rows that point at the deleted FileIds are not touched by
                    // either statement.
                    cmd.ExecuteNonQuery();
                }

                // Both deletes commit together; if either throws, the disposed transaction rolls
                // both back.
                transaction.Commit();
                return deleted;
            }
        }

        /// <summary>
        /// Returns every content row joined to its package, with the package's board, subject,
        /// validity and title copied onto each item.
        /// </summary>
        public IList<OfflineContentItemDto> GetAllContent()
        {
            var items = new List<OfflineContentItemDto>();

            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                // The inner JOIN drops content rows whose package row is missing; rows sort by
                // newest import first, then DisplayOrder, with FileId breaking ties. The reader
                // below uses fixed ordinals matching this column list, so any change here must
                // shift those indexes too.
                cmd.CommandText = @"SELECT c.FileId, c.PackageId, p.Title AS PackageTitle, c.Title, c.RelativePath, c.SizeBytes, c.DurationSeconds, c.Status, c.Sha256, p.Board, p.Medium, p.Standard, p.Subject, c.Chapter, p.ValidUntilUtc, c.DisplayOrder, p.ValidFromUtc FROM OfflineContent c JOIN ImportedPackages p ON c.PackageId = p.PackageId ORDER BY p.ImportedAtUtc DESC, c.DisplayOrder, c.FileId;";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DateTime validUntilUtc;
                        // Ordinal 14 is p.ValidUntilUtc; text that does not parse, such as the ''
                        // default of migrated rows, becomes DateTime.MinValue.
                        if (!DateTime.TryParse(reader.GetString(14), null, DateTimeStyles.RoundtripKind, out validUntilUtc))
                            validUntilUtc = DateTime.MinValue;

                        DateTime validFromUtc;
                        // Ordinal 16 is p.ValidFromUtc; the MinValue text written when no start
                        // was given parses back to MinValue, as does an empty value.
                        if (!DateTime.TryParse(reader.GetString(16), null, DateTimeStyles.RoundtripKind, out validFromUtc))
                            validFromUtc = DateTime.MinValue;

                        // Each GetString call assumes a non-null value, which the NOT NULL columns
                        // from CreateSchema and the migrations provide.
                        items.Add(new OfflineContentItemDto
                        {
                            FileId = reader.GetString(0),
                            PackageId = reader.GetString(1),
                            PackageTitle = reader.GetString(2),
                            Title = reader.GetString(3),
                            LocalEncryptedFilePath = reader.GetString(4),
                            SizeBytes = reader.GetInt64(5),
                            DurationSeconds = reader.GetInt32(6),
                            Status = reader.GetString(7),
                            Sha256 = reader.GetString(8),
                            Board = reader.GetString(9),
                            Medium = reader.GetString(10),
                            Standard = reader.GetString(11),
                            Subject = reader.GetString(12),
                            Chapter = reader.GetString(13),
                            ValidUntilUtc = validUntilUtc,
                            DisplayOrder = reader.GetInt32(15),
                            ValidFromUtc = validFromUtc
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Appends a new history row on every call; earlier plays of the same file are never
        /// updated or merged.
        /// </summary>
        public void RecordPlayback(string fileId, long? positionSeconds, bool completed)
        {
            if (string.IsNullOrWhiteSpace(fileId))
                throw new ArgumentException("fileId");

            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                // Each play is stamped with the current UTC time in the same "o" format used by
                // the other tables.
                cmd.CommandText = @"INSERT INTO PlaybackHistory (FileId, PlayedAtUtc, PositionSeconds, Completed) VALUES (@fileId, @playedAtUtc, @positionSeconds, @completed);";
                cmd.Parameters.AddWithValue("@fileId", fileId);
                cmd.Parameters.AddWithValue("@playedAtUtc", DateTime.UtcNow.ToString("o"));
                // PositionSeconds is the only nullable column here, so a missing position is
                // stored as SQL NULL via DBNull.Value rather than 0.
                if (positionSeconds.HasValue)
                {
                    cmd.Parameters.AddWithValue("@positionSeconds", positionSeconds.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@positionSeconds", DBNull.Value);
                }
                // SQLite has no boolean type, so completion is stored as the integer 1 or 0.
                cmd.Parameters.AddWithValue("@completed", completed ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rewrites DisplayOrder and Chapter for existing content rows in one transaction and
        /// returns how many rows actually changed.
        /// </summary>
        public int ApplyHierarchyOrdering(IList<HierarchyOrderUpdateDto> updates)
        {
            // A null or empty list returns 0 without opening a connection.
            if (updates == null || updates.Count == 0)
                return 0;

            var updated = 0;
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var update in updates)
                {
                    // Null entries and blank FileIds are skipped. Example: five updates with one
                    // null and one unknown FileId return 3, because the unknown id matches no row
                    // and adds 0.
                    if (update == null || string.IsNullOrWhiteSpace(update.FileId))
                        continue;

                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = @"UPDATE OfflineContent SET DisplayOrder = @displayOrder, Chapter = @chapter WHERE FileId = @fileId;";
                        cmd.Parameters.AddWithValue("@displayOrder", update.DisplayOrder);
                        // A null chapter is stored as an empty string, so it clears any chapter
                        // the row had.
                        cmd.Parameters.AddWithValue("@chapter", update.Chapter ?? string.Empty);
                        cmd.Parameters.AddWithValue("@fileId", update.FileId);
                        updated += cmd.ExecuteNonQuery();
                    }
                }

                // All updates commit together; if one throws, none of them are kept.
                transaction.Commit();
            }
            return updated;
        }

        /// <summary>
        /// Replaces the cached hierarchy for each subject present in the entries while leaving
        /// other subjects' rows untouched.
        /// </summary>
        public void SaveHierarchyCache(IList<HierarchyCacheEntryDto> entries, DateTime syncedAtUtc)
        {
            if (entries == null || entries.Count == 0)
                return;

            // Rather than deleting the WHOLE HierarchyCache up front (which would also wipe
            // other subjects' entries not included in this call), only clear the specific
            // Subject rows this call is about to replace, then insert the fresh ones.
            var subjects = new System.Collections.Generic.HashSet<string>();
            // The HashSet uses the default case-sensitive comparer, so "Physics" and "physics" are
            // cleared as two different subjects.
            foreach (var entry in entries)
            {
                if (entry != null && !string.IsNullOrWhiteSpace(entry.Subject))
                    subjects.Add(entry.Subject);
            }
            // If no entry carries a subject, the method returns before opening a connection and
            // the cache stays as it was.
            if (subjects.Count == 0)
                return;

            // Every row in this call shares one formatted sync timestamp.
            var syncedAtText = syncedAtUtc.ToString("o");
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // The deletes run inside the same transaction as the inserts, so a failure
                // part-way leaves the previous cache for those subjects intact.
                foreach (var subject in subjects)
                {
                    using (var deleteCmd = connection.CreateCommand())
                    {
                        deleteCmd.Transaction = transaction;
                        deleteCmd.CommandText = "DELETE FROM HierarchyCache WHERE Subject = @subject;";
                        deleteCmd.Parameters.AddWithValue("@subject", subject);
                        deleteCmd.ExecuteNonQuery();
                    }
                }

                foreach (var entry in entries)
                {
                    // Blank TopicIds are skipped, but an entry with a TopicId and no subject is
                    // still inserted with an empty subject even though no rows were cleared for
                    // it.
                    if (entry == null || string.IsNullOrWhiteSpace(entry.TopicId))
                        continue;

                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        // TopicId is the key, so a topic previously cached under a different
                        // subject is replaced and moves to the new subject.
                        cmd.CommandText = @"INSERT OR REPLACE INTO HierarchyCache (TopicId, Subject, Chapter, TopicName, DisplayOrder, SyncedAtUtc) VALUES (@topicId, @subject, @chapter, @topicName, @displayOrder, @syncedAtUtc);";
                        cmd.Parameters.AddWithValue("@topicId", entry.TopicId);
                        cmd.Parameters.AddWithValue("@subject", entry.Subject ?? string.Empty);
                        cmd.Parameters.AddWithValue("@chapter", entry.Chapter ?? string.Empty);
                        cmd.Parameters.AddWithValue("@topicName", entry.TopicName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@displayOrder", entry.DisplayOrder);
                        cmd.Parameters.AddWithValue("@syncedAtUtc", syncedAtText);
                        cmd.ExecuteNonQuery();
                    }
                }

                // The deletes and inserts become visible together only at this commit.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Reads the whole cache back; SyncedAtUtc is not returned.
        /// </summary>
        public IList<HierarchyCacheEntryDto> GetHierarchyCache()
        {
            var result = new List<HierarchyCacheEntryDto>();
            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                // Sorted by subject, then chapter, then DisplayOrder, so topics come out grouped
                // in their cached order.
                cmd.CommandText = @"SELECT TopicId, Subject, Chapter, TopicName, DisplayOrder FROM HierarchyCache ORDER BY Subject, Chapter, DisplayOrder;";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new HierarchyCacheEntryDto
                        {
                            TopicId = reader.GetString(0),
                            Subject = reader.GetString(1),
                            Chapter = reader.GetString(2),
                            TopicName = reader.GetString(3),
                            DisplayOrder = reader.GetInt32(4),
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The caller owns the returned open connection and disposes it; each public method wraps
        /// it in a using block.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            // Resolved fresh on every call (not captured at construction), so a changed offline
            // root takes effect immediately. SQLite doesn't create missing parent directories, so
            // make sure the database file's parent directory exists first.
            var databasePath = CurrentDatabasePath();
            // GetDirectoryName yields an empty result for a bare file name, in which case no
            // directory is created.
            var parentDirectory = System.IO.Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(parentDirectory) && !System.IO.Directory.Exists(parentDirectory))
            {
                System.IO.Directory.CreateDirectory(parentDirectory);
            }
            // BusyTimeout asks the provider to wait up to 5000 ms on a locked file before failing,
            // which happens before EnsureCreated's own retry delays start.
            var connection = new SQLiteConnection("Data Source=" + databasePath + ";Version=3;BusyTimeout=5000;");
            connection.Open();

            // Schema/migration check runs ONCE per distinct path per session, instead of re-running
            // CreateSchema + both MigrateAdd*IfMissing calls on every single connection.
            if (!string.Equals(databasePath, _schemaEnsuredForPath, StringComparison.OrdinalIgnoreCase))
            {
                // Any open connection to a path not yet recorded runs the full schema and
                // migration pass once, whichever public method opened it.
                CreateSchema(connection);
                // Set only after CreateSchema returns, so if it throws the next connection to the
                // same path runs the pass again.
                _schemaEnsuredForPath = databasePath;
            }

            // The connection is returned open; callers run their commands on it directly.
            return connection;
        }

        // Tracks which database path's schema has already been created/migrated this session, so
        // OpenConnection can skip re-running it for the same path on every subsequent call. A
        // different path simply triggers a fresh one-time check for that path.
        private string _schemaEnsuredForPath;
    }
}
