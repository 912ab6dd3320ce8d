/*
 * Saves, loads, corrupts and clears the license sync state file in a unique temp folder, checking
 * that Load returns null both for a missing file and for unreadable JSON.
 */
using System;
using System.IO;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.License;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>LicenseSyncStateStore on a file in a temp folder, as ServiceRegistry creates it. (FileOfflineCredentialStore stores
    /// exactly as FileUserSessionStore does: FileUserSessionStoreTests covers that round trip.)</summary>
    public class OfflineStateStoresTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps parallel runs from sharing a file.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qt-stores-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Save may never have run if an assert failed early, hence the existence check.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void LicenseSyncStateRoundTripsAndIsNullWhenAbsentOrCorrupt()
        {
            // App_Data does not exist yet, so Save must create the folder for the later Load to
            // find the file.
            var path = Path.Combine(_folder, "App_Data", "license-sync-state.json");
            ILicenseSyncStateStore store = new LicenseSyncStateStore(path);
            Assert.Null(store.Load());

            store.Save(new LicenseSyncStateDto { RequestCode = "REQ-1", LastSuccessfulSyncServerTimeUtc = "2026-01-01T00:00:00.0000000Z", IsBoundToThisDevice = false, SyncIntervalDays = 14 });
            var loaded = store.Load();
            Assert.Equal("REQ-1", loaded.RequestCode);
            Assert.Equal("2026-01-01T00:00:00.0000000Z", loaded.LastSuccessfulSyncServerTimeUtc);
            Assert.False(loaded.IsBoundToThisDevice.Value);
            Assert.Equal(14, loaded.SyncIntervalDays);
            // A property never set comes back null rather than a default time.
            Assert.Null(loaded.LastAttemptLocalUtc);

            // Truncated JSON makes Load return null instead of throwing.
            File.WriteAllText(path, "{ \"RequestCode\": tru");
            Assert.Null(store.Load());

            store.Clear();
            Assert.False(File.Exists(path));
        }
    }
}
