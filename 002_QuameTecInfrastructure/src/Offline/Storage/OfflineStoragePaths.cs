using System;
using System.Data.SQLite;
using System.IO;
using QuameTec.Infrastructure.Diagnostics;

namespace QuameTec.Infrastructure.Offline.Storage
{
    /// <summary>
    /// The single place that decides where offline content packages are stored on disk.
    ///
    /// Default: ProgramData\QuameTec\Offline (CommonApplicationData). A folder chosen
    /// by the user is persisted to %LOCALAPPDATA%\QuameTec\offline-storage-location.txt
    /// (LocalApplicationData) and used instead whenever that file names one.
    /// </summary>
    internal static class OfflineStoragePaths
    {
        private const string LocationPointerFileName = "offline-storage-location.txt";
        private const string CatalogFileName = "catalog.sqlite";

        internal static string LocationPointerFilePath()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // This is per-user local app data, so each Windows account can point at a different
            // base root.
            return Path.Combine(localAppData, "QuameTec", LocationPointerFileName);
        }

        internal static string DefaultBaseRoot()
        {
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Shared machine-wide default, used when there is no pointer file or it names nothing.
            return Path.Combine(commonAppData, "QuameTec", "Offline");
        }

        /// <summary>
        /// The path is read fresh from disk on every call and not cached, so a new choice takes
        /// effect straight away. It is returned as stored, without any check that it exists.
        /// </summary>
        internal static string BaseRoot()
        {
            try
            {
                var pointer = LocationPointerFilePath();
                if (File.Exists(pointer))
                {
                    // Trimming removes stray whitespace or newlines that a manual edit may leave
                    // in the file.
                    var chosen = File.ReadAllText(pointer).Trim();
                    if (!string.IsNullOrEmpty(chosen))
                    {
                        return chosen;
                    }
                }
            }
            catch (IOException)
            {
                // An unreadable pointer file just falls back to the default below.
            }
            catch (UnauthorizedAccessException)
            {
                // Ditto.
            }

            return DefaultBaseRoot();
        }

        internal static string ContentRoot()
        {
            return Path.Combine(BaseRoot(), "Content");
        }

        internal static string MetadataRoot()
        {
            return Path.Combine(BaseRoot(), "Metadata");
        }

        /// <summary>
        /// Carries the catalog (Metadata\catalog.sqlite) and the key caches beside it
        /// over from one base root to another when the two differ, but only where the
        /// target doesn't already hold a catalog with packages in it
        /// (see <see cref="CatalogHoldsNoPackages"/>).
        /// </summary>
        internal static void MigrateMetadataIfNeeded(string fromBaseRoot, string toBaseRoot)
        {
            // Roots are compared as strings only, so "C:\X" and "C:\X\" count as different.
            if (string.IsNullOrWhiteSpace(fromBaseRoot) || string.IsNullOrWhiteSpace(toBaseRoot))
            {
                return;
            }
            if (string.Equals(fromBaseRoot, toBaseRoot, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                var fromMetadata = Path.Combine(fromBaseRoot, "Metadata");
                var toMetadata = Path.Combine(toBaseRoot, "Metadata");
                var fromCatalog = Path.Combine(fromMetadata, CatalogFileName);
                var toCatalog = Path.Combine(toMetadata, CatalogFileName);

                // With nothing to carry over, the target is left untouched.
                if (!File.Exists(fromCatalog)) return;

                if (File.Exists(toCatalog))
                {
                    // A catalog that is populated, unreadable or locked wins, and nothing is
                    // copied over it.
                    if (!CatalogHoldsNoPackages(toCatalog)) return;

                    // An empty catalog is renamed rather than deleted, so nothing is lost.
                    File.Move(toCatalog, toCatalog + ".superseded-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                }

                Directory.CreateDirectory(toMetadata);
                // This is a copy, not a move, so the old root keeps its catalog. It would throw if
                // the destination still existed, but the rename above has cleared it.
                File.Copy(fromCatalog, toCatalog);

                // The key caches beside the catalog move along with it.
                foreach (var keyFile in Directory.GetFiles(fromMetadata, "*.devkeys.json"))
                {
                    var dest = Path.Combine(toMetadata, Path.GetFileName(keyFile));
                    // Existing key files at the target are kept, not overwritten.
                    if (!File.Exists(dest))
                    {
                        File.Copy(keyFile, dest);
                    }
                }

                AppErrorLog.Log("OfflineStorage",
                    string.Format("Offline catalog carried over from '{0}' to '{1}' - the storage location changed and the new location had no catalog of its own.",
                        fromMetadata, toMetadata));
            }
            catch (IOException ex)
            {
                AppErrorLog.LogException("OfflineStorage", "Could not carry the offline catalog over to the new storage location - previously imported packages may not be listed.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                AppErrorLog.LogException("OfflineStorage", "Access denied carrying the offline catalog over to the new storage location - previously imported packages may not be listed.", ex);
            }
        }

        /// <summary>
        /// True when the catalog has no ImportedPackages table or that table is empty.
        /// </summary>
        private static bool CatalogHoldsNoPackages(string catalogPath)
        {
            try
            {
                // BusyTimeout lets the open wait up to 5 seconds on a lock before a
                // SQLiteException sends it to the false branch.
                using (var conn = new SQLiteConnection("Data Source=" + catalogPath + ";Version=3;BusyTimeout=5000;"))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='ImportedPackages';";
                        // A catalog without the table yet counts as empty, so it may be
                        // superseded.
                        if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) return true;

                        cmd.CommandText = "SELECT COUNT(*) FROM ImportedPackages;";
                        return Convert.ToInt64(cmd.ExecuteScalar()) == 0;
                    }
                }
            }
            catch (SQLiteException)
            {
                // A locked, busy or corrupt file is left strictly alone.
                return false;
            }
        }
    }
}
