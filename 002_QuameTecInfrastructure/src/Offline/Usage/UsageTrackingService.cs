/*
 * Records local usage statistics for offline content in a SQLite file and builds a usage report
 * from them. Every public operation opens its own short-lived connection through OpenConnection,
 * which creates the schema the first time a given database path is seen by this instance.
 * RecordAppLaunch and RecordContentStarted write inside one transaction and first make sure the
 * single UsageStats row exists, because their UPDATEs target Id 1 only. RecordContentEnded adds
 * time to a ContentUsage row that only RecordContentStarted inserts. GetUsageReport reads both
 * tables and joins the per-file usage with the catalog from the offline repository to produce
 * per-subject summaries.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.Storage;

namespace QuameTec.Infrastructure.Offline.Usage
{
    /// <summary>
    /// Local SQLite-backed usage tracker. Schema is created on first use:
    ///
    /// <code>
    /// CREATE TABLE IF NOT EXISTS UsageStats (
    ///   Id INTEGER PRIMARY KEY CHECK (Id = 1),
    ///   FirstLaunchUtc TEXT,
    ///   LastUsedUtc TEXT,
    ///   TotalSessions INTEGER NOT NULL DEFAULT 0,
    ///   LastContentTitle TEXT NOT NULL DEFAULT '',
    ///   LastBoard TEXT NOT NULL DEFAULT '',
    ///   LastMedium TEXT NOT NULL DEFAULT '',
    ///   LastStandard TEXT NOT NULL DEFAULT '',
    ///   LastSubject TEXT NOT NULL DEFAULT ''
    /// );
    /// CREATE TABLE IF NOT EXISTS ContentUsage (
    ///   FileId TEXT PRIMARY KEY,
    ///   Title TEXT NOT NULL DEFAULT '',
    ///   Board TEXT NOT NULL DEFAULT '',
    ///   Medium TEXT NOT NULL DEFAULT '',
    ///   Standard TEXT NOT NULL DEFAULT '',
    ///   Subject TEXT NOT NULL DEFAULT '',
    ///   Chapter TEXT NOT NULL DEFAULT '',
    ///   Sessions INTEGER NOT NULL DEFAULT 0,
    ///   TimeSpentSeconds INTEGER NOT NULL DEFAULT 0,
    ///   Started INTEGER NOT NULL DEFAULT 0,
    ///   Completed INTEGER NOT NULL DEFAULT 0,
    ///   LastAccessedUtc TEXT
    /// );
    /// </code>
    /// </summary>
    public sealed class UsageTrackingService : IUsageTrackingService
    {
        /// <summary>
        /// Set only by the internal constructor; when null, OpenConnection asks
        /// OfflineCatalogRepository.DefaultDatabasePath for the path on every call.
        /// </summary>
        private readonly string _fixedDatabasePath;
        /// <summary>
        /// May be null; BuildSubjectSummaries then returns an empty list instead of querying the
        /// catalog.
        /// </summary>
        private readonly IOfflineCatalogRepository _offlineCatalogRepository;
        /// <summary>
        /// Last path whose schema was created by this instance, so CreateSchema runs once per path
        /// rather than on every connection.
        /// </summary>
        private string _schemaEnsuredForPath;

        /// <summary>
        /// Leaves the database path unset, so the path is resolved again each time a connection is
        /// opened.
        /// </summary>
        public UsageTrackingService(IOfflineCatalogRepository offlineCatalogRepository)
        {
            _offlineCatalogRepository = offlineCatalogRepository;
        }

        /// <summary>Uses the given SQLite file path for every operation.</summary>
        internal UsageTrackingService(string databasePath, IOfflineCatalogRepository offlineCatalogRepository)
        {
            // Rejects null, empty and whitespace paths up front, so OpenConnection never falls
            // back to the default path for this instance.
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("databasePath");
            _fixedDatabasePath = databasePath;
            _offlineCatalogRepository = offlineCatalogRepository;
        }

        /// <summary>
        /// Opening and disposing a connection is enough to create the tables, because
        /// OpenConnection runs CreateSchema for a path not yet seen.
        /// </summary>
        public void EnsureCreated()
        {
            using (OpenConnection())
            {
                // schema ensured by OpenConnection
            }
        }

        /// <summary>
        /// Both statements use IF NOT EXISTS, so running this against an existing database leaves
        /// existing tables and rows untouched. The CHECK on UsageStats.Id allows at most one stats
        /// row.
        /// </summary>
        private static void CreateSchema(SQLiteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS UsageStats (
                        Id INTEGER PRIMARY KEY CHECK (Id = 1),
                        FirstLaunchUtc TEXT,
                        LastUsedUtc TEXT,
                        TotalSessions INTEGER NOT NULL DEFAULT 0,
                        LastContentTitle TEXT NOT NULL DEFAULT '',
                        LastBoard TEXT NOT NULL DEFAULT '',
                        LastMedium TEXT NOT NULL DEFAULT '',
                        LastStandard TEXT NOT NULL DEFAULT '',
                        LastSubject TEXT NOT NULL DEFAULT ''
                    );

                    CREATE TABLE IF NOT EXISTS ContentUsage (
                        FileId TEXT PRIMARY KEY,
                        Title TEXT NOT NULL DEFAULT '',
                        Board TEXT NOT NULL DEFAULT '',
                        Medium TEXT NOT NULL DEFAULT '',
                        Standard TEXT NOT NULL DEFAULT '',
                        Subject TEXT NOT NULL DEFAULT '',
                        Chapter TEXT NOT NULL DEFAULT '',
                        Sessions INTEGER NOT NULL DEFAULT 0,
                        TimeSpentSeconds INTEGER NOT NULL DEFAULT 0,
                        Started INTEGER NOT NULL DEFAULT 0,
                        Completed INTEGER NOT NULL DEFAULT 0,
                        LastAccessedUtc TEXT
                    );";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts one session per call and stamps the last-used time. The whole change commits or
        /// rolls back as a unit with the row insert.
        /// </summary>
        public void RecordAppLaunch()
        {
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // Without this, the UPDATE below would match no row on a new or cleared database,
                // and the launch would not be counted.
                EnsureUsageStatsRow(connection, transaction);
                var nowUtc = DateTime.UtcNow.ToString("o");

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // NULLIF turns an empty FirstLaunchUtc into NULL, and COALESCE then keeps any
                    // existing value. As a result, the first launch time is written once and never
                    // moved by later launches.
                    command.CommandText = @"UPDATE UsageStats SET FirstLaunchUtc = COALESCE(NULLIF(FirstLaunchUtc, ''), @now), LastUsedUtc = @now, TotalSessions = TotalSessions + 1 WHERE Id = 1;";
                    command.Parameters.AddWithValue("@now", nowUtc);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// A missing item or blank FileId is ignored silently. Otherwise the file's row is upserted
        /// and the global "last content" fields are updated in the same transaction.
        /// </summary>
        public void RecordContentStarted(OfflineContentItemDto item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.FileId))
                return;

            // One timestamp is shared by both statements, so ContentUsage.LastAccessedUtc and
            // UsageStats.LastUsedUtc match exactly. Round-trip format "o" on a UTC time ends in
            // "Z", which ParseNullableUtc reads back as UTC.
            var nowUtc = DateTime.UtcNow.ToString("o");
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // The UsageStats UPDATE further down targets Id 1 only, so the row must exist
                // before it runs.
                EnsureUsageStatsRow(connection, transaction);

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // On the first start the row gets Sessions 1 and Started 1. On a repeat start
                    // the metadata is overwritten with the item's current values and Sessions
                    // grows by one; for example, a third start leaves Sessions at 3.
                    // TimeSpentSeconds and Completed are not touched.
                    command.CommandText = @"INSERT INTO ContentUsage (FileId, Title, Board, Medium, Standard, Subject, Chapter, Sessions, Started, LastAccessedUtc)
                        VALUES (@fileId, @title, @board, @medium, @standard, @subject, @chapter, 1, 1, @now)
                        ON CONFLICT(FileId) DO UPDATE SET Title = @title, Board = @board, Medium = @medium, Standard = @standard, Subject = @subject, Chapter = @chapter, Sessions = Sessions + 1, Started = 1, LastAccessedUtc = @now;";
                    command.Parameters.AddWithValue("@fileId", item.FileId);
                    // Null metadata is stored as an empty string to satisfy the NOT NULL columns,
                    // which GetUsageReport later reads with GetString.
                    command.Parameters.AddWithValue("@title", item.Title ?? string.Empty);
                    command.Parameters.AddWithValue("@board", item.Board ?? string.Empty);
                    command.Parameters.AddWithValue("@medium", item.Medium ?? string.Empty);
                    command.Parameters.AddWithValue("@standard", item.Standard ?? string.Empty);
                    command.Parameters.AddWithValue("@subject", item.Subject ?? string.Empty);
                    command.Parameters.AddWithValue("@chapter", item.Chapter ?? string.Empty);
                    command.Parameters.AddWithValue("@now", nowUtc);
                    command.ExecuteNonQuery();
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Chapter is not copied here because UsageStats has no column for it.
                    command.CommandText = @"UPDATE UsageStats SET LastUsedUtc = @now, LastContentTitle = @title, LastBoard = @board, LastMedium = @medium, LastStandard = @standard, LastSubject = @subject WHERE Id = 1;";
                    command.Parameters.AddWithValue("@now", nowUtc);
                    command.Parameters.AddWithValue("@title", item.Title ?? string.Empty);
                    command.Parameters.AddWithValue("@board", item.Board ?? string.Empty);
                    command.Parameters.AddWithValue("@medium", item.Medium ?? string.Empty);
                    command.Parameters.AddWithValue("@standard", item.Standard ?? string.Empty);
                    command.Parameters.AddWithValue("@subject", item.Subject ?? string.Empty);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Only updates an existing row, so a file never passed to RecordContentStarted gains
        /// nothing and no error is raised. Negative elapsed time is dropped, while zero still
        /// refreshes LastAccessedUtc.
        /// </summary>
        public void RecordContentEnded(string fileId, long elapsedSeconds, bool completed)
        {
            if (string.IsNullOrWhiteSpace(fileId) || elapsedSeconds < 0)
                return;

            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Completed only moves from 0 to 1: passing completed=false keeps an earlier
                // completion. Time accumulates; for example, 120 then 45 seconds gives 165.
                command.CommandText = @"UPDATE ContentUsage SET TimeSpentSeconds = TimeSpentSeconds + @elapsed,
                                        Completed = CASE WHEN @completed = 1 THEN 1 ELSE Completed END,
                                        LastAccessedUtc = @now
                                        WHERE FileId = @fileId;";
                command.Parameters.AddWithValue("@elapsed", elapsedSeconds);
                command.Parameters.AddWithValue("@completed", completed ? 1 : 0);
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@fileId", fileId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The version is read before the database is opened, so a failed connection still throws
        /// rather than returning a partial report.
        /// </summary>
        public UsageReportDto GetUsageReport()
        {
            var report = new UsageReportDto
            {
                AppVersion = GetAppVersion()
            };

            using (var connection = OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT FirstLaunchUtc, LastUsedUtc, TotalSessions, LastContentTitle, LastBoard, LastMedium, LastStandard, LastSubject FROM UsageStats WHERE Id = 1;";

                    using (var reader = command.ExecuteReader())
                    {
                        // After ClearUsageHistory, or before any launch, there is no row, and the
                        // report keeps its default values for these fields.
                        if (reader.Read())
                        {
                            report.FirstLaunchUtc = ParseNullableUtc(reader, 0);
                            report.LastUsedUtc = ParseNullableUtc(reader, 1);
                            // Each column is read with a null check, because FirstLaunchUtc and
                            // LastUsedUtc have no default and the row is created with Id only.
                            report.TotalSessions = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                            report.LastContentTitle = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
                            report.LastBoard = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
                            report.LastMedium = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
                            report.LastStandard = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
                            report.LastSubject = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
                        }
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    // Rows come back sorted by Standard, then Subject, then Title, using SQLite's
                    // default text ordering.
                    command.CommandText = @"SELECT FileId, Title, Board, Medium, Standard, Subject, Chapter, Sessions, TimeSpentSeconds, Started, Completed, LastAccessedUtc
                                            FROM ContentUsage
                                            ORDER BY Standard, Subject, Title;";

                    using (var reader = command.ExecuteReader())
                    {
                        var list = new List<ContentUsageDto>();
                        while (reader.Read())
                        {
                            list.Add(new ContentUsageDto
                            {
                                FileId = reader.GetString(0),
                                Title = reader.GetString(1),
                                Board = reader.GetString(2),
                                Medium = reader.GetString(3),
                                Standard = reader.GetString(4),
                                Subject = reader.GetString(5),
                                Chapter = reader.GetString(6),
                                Sessions = reader.GetInt32(7),
                                TimeSpentSeconds = reader.GetInt64(8),
                                Started = reader.GetInt32(9) != 0,
                                Completed = reader.GetInt32(10) != 0,
                                LastAccessedUtc = ParseNullableUtc(reader, 11) ?? DateTime.MinValue
                            });
                        }
                        // An empty table still yields an empty list, so BuildSubjectSummaries
                        // always receives a list from this path.
                        report.ContentUsage = list;
                    }
                }
            }

            report.SubjectSummaries = BuildSubjectSummaries(report.ContentUsage);
            return report;
        }

        /// <summary>
        /// Deletes all rows but keeps both tables. The next RecordAppLaunch or RecordContentStarted
        /// recreates the stats row, and FirstLaunchUtc then restarts from that moment.
        /// </summary>
        public void ClearUsageHistory()
        {
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM UsageStats; DELETE FROM ContentUsage;";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Groups the whole catalog by board, medium, standard and subject, then matches each file
        /// to its usage row by FileId. Catalog files never started still count toward
        /// TotalContentCount. If the repository is missing, throws, or returns nothing, the result
        /// is an empty list.
        /// </summary>
        private IList<SubjectUsageSummaryDto> BuildSubjectSummaries(IList<ContentUsageDto> contentUsage)
        {
            if (_offlineCatalogRepository == null)
                return new List<SubjectUsageSummaryDto>();

            IList<OfflineContentItemDto> allContent;
            try
            {
                allContent = _offlineCatalogRepository.GetAllContent();
            }
            catch (Exception)
            {
                return new List<SubjectUsageSummaryDto>();
            }

            if (allContent == null || allContent.Count == 0)
                return new List<SubjectUsageSummaryDto>();

            // ToDictionary would throw on duplicate keys, so rows are grouped by FileId and the
            // first one kept. Blank ids are removed first.
            var usageByFileId = (contentUsage ?? new List<ContentUsageDto>())
                .Where(c => !string.IsNullOrWhiteSpace(c.FileId))
                .GroupBy(c => c.FileId)
                .ToDictionary(g => g.Key, g => g.First());

            return allContent
                .GroupBy(c => new
                {
                    Board = c.Board ?? string.Empty,
                    Medium = c.Medium ?? string.Empty,
                    Standard = c.Standard ?? string.Empty,
                    Subject = c.Subject ?? string.Empty
                })
                .Select(group =>
                {
                    // Distinct counts a file listed twice in the catalog once. A null FileId
                    // counts as one entry in the total but is skipped in the loop below.
                    var summary = new SubjectUsageSummaryDto
                    {
                        Board = group.Key.Board,
                        Medium = group.Key.Medium,
                        Standard = group.Key.Standard,
                        Subject = group.Key.Subject,
                        TotalContentCount = group.Select(c => c.FileId).Distinct().Count()
                    };

                    // Example: a group with files A, B and C, where A is started and completed
                    // with 120 s and B is started with 30 s, gives Watched 2, Completed 1,
                    // TimeSpentSeconds 150 and Total 3.
                    foreach (var fileId in group.Select(c => c.FileId).Distinct())
                    {
                        if (fileId == null || !usageByFileId.TryGetValue(fileId, out var usage))
                            continue;

                        if (usage.Started) summary.WatchedContentCount += 1;
                        if (usage.Completed) summary.CompletedContentCount += 1;
                        summary.TimeSpentSeconds += usage.TimeSpentSeconds;
                    }

                    return summary;
                })
                .OrderBy(s => s.Standard)
                .ThenBy(s => s.Subject)
                .ToList();
        }

        /// <summary>
        /// Prefers the informational version attribute, then the assembly version number. Any
        /// exception during lookup yields "unknown" so the report can still be built.
        /// </summary>
        private static string GetAppVersion()
        {
            try
            {
                // GetEntryAssembly can return null when there is no managed entry point, so the
                // executing assembly is used as a fallback.
                var assembly = System.Reflection.Assembly.GetEntryAssembly()
                               ?? System.Reflection.Assembly.GetExecutingAssembly();
                var informationalVersion = assembly
                    .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                    .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                    .FirstOrDefault();
                if (informationalVersion != null && !string.IsNullOrWhiteSpace(informationalVersion.InformationalVersion))
                {
                    return informationalVersion.InformationalVersion;
                }

                return assembly.GetName().Version.ToString();
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Must run inside the caller's transaction, so the row insert commits or rolls back
        /// together with the UPDATE that follows it. INSERT OR IGNORE makes repeated calls do
        /// nothing once the row exists.
        /// </summary>
        private static void EnsureUsageStatsRow(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT OR IGNORE INTO UsageStats (Id) VALUES (1);";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Treats NULL, empty, whitespace and unparseable text as null instead of throwing.
        /// RoundtripKind keeps the UTC kind of values written with format "o".
        /// </summary>
        private static DateTime? ParseNullableUtc(SQLiteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
                return null;

            var text = reader.GetString(ordinal);
            if (string.IsNullOrWhiteSpace(text))
                return null;

            DateTime parsed;
            return DateTime.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out parsed)
                ? parsed
                : (DateTime?)null;
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it. The directory is
        /// created if missing, because SQLite cannot create the file in a folder that does not
        /// exist.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            string databasePath;
            if (_fixedDatabasePath != null)
                databasePath = _fixedDatabasePath;
            else
                databasePath = OfflineCatalogRepository.DefaultDatabasePath();
            var directory = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var connection = new SQLiteConnection("Data Source=" + databasePath + ";Version=3;");
            connection.Open();

            // The case-insensitive compare treats paths that differ only in letter case as already
            // prepared. The marker is set only after CreateSchema succeeds, so a failed attempt is
            // retried on the next call.
            if (!string.Equals(databasePath, _schemaEnsuredForPath, StringComparison.OrdinalIgnoreCase))
            {
                CreateSchema(connection);
                _schemaEnsuredForPath = databasePath;
            }

            return connection;
        }
    }
}
