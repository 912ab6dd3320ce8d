using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Api;
using QuameTec.Infrastructure.Offline.License;
using QuameTec.Infrastructure.Offline.Security;
using QuameTec.Stubs;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>
    /// Licence sync and usage upload: LicenseSyncService wired as ServiceRegistry wires it (FieldInstallApiClient
    /// sets the base address of the shared field-install HttpClient that LicenseSyncApiClient uses) against
    /// stubs/ApiServer on 127.0.0.1, which never approves a request and so refuses every licence call. Submitting the
    /// request is OnlineApiTests' field-install test.
    /// </summary>
    public sealed class LicenseSyncTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qt-sync-" + Guid.NewGuid().ToString("N"));
        private readonly ApiServer _server;
        private readonly HttpClient _http = new HttpClient(new HttpClientHandler { CheckCertificateRevocationList = false }) { Timeout = TimeSpan.FromSeconds(30) };
        private readonly LicenseSyncStateStore _store;
        private readonly LicenseSyncService _sync;
        private readonly string _licenceFile;

        public LicenseSyncTests()
        {
            _server = OnlineApiTests.StartServer();

            new FieldInstallApiClient(_http, _server.BaseUrl, string.Empty); // gives _http its base address
            _store = new LicenseSyncStateStore(Path.Combine(_folder, "license-sync-state.json"));
            // LicenseManager's file-path constructor is internal: reached by reflection to keep device.lic in the temp folder.
            _licenceFile = Path.Combine(_folder, "device.lic");
            var keys = new KeyManager(new IntegrityValidator());
            var licences = (ILicenseManager)Activator.CreateInstance(typeof(LicenseManager), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { keys, _licenceFile }, null);
            _sync = new LicenseSyncService(new LicenseSyncApiClient(_http), _store, licences);
        }

        public void Dispose()
        {
            _http.Dispose();
            _server.Dispose();
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task RefusedSyncLeavesTheNeverSyncedGraceWindowAndTheLicenceAsTheyWere()
        {
            // Not a field-install device: nothing tracked, nothing sent.
            Assert.False((await _sync.SyncNowAsync("1.0.0")).HasTrackedLicense);
            Assert.False(await _sync.ReportUsageAsync(new UsageReportDto()));

            _sync.BeginTracking("FI-9");
            Directory.CreateDirectory(_folder);
            File.WriteAllBytes(_licenceFile, new byte[] { 1, 2, 3 });

            var fresh = _sync.GetStatus(); // the first read anchors the window at enrolment
            Assert.True(fresh.HasTrackedLicense);
            Assert.False(fresh.IsGracePeriodExpired);
            Assert.Equal(15, fresh.DaysRemainingInGrace);
            Assert.Equal("Never synced", fresh.LastSuccessfulSyncText);
            Assert.StartsWith("Not yet synced - 15 day(s)", fresh.StatusMessage);
            var enrolled = _store.Load().EnrolledUtc;
            Assert.False(string.IsNullOrEmpty(enrolled));

            var refused = await _sync.SyncNowAsync("1.0.0");
            Assert.Equal(15, refused.DaysRemainingInGrace);
            Assert.Equal("Never synced", refused.LastSuccessfulSyncText);
            var state = _store.Load();
            Assert.Equal("FI-9", state.RequestCode);
            Assert.Equal(enrolled, state.EnrolledUtc);
            Assert.Null(state.LastSuccessfulSyncServerTimeUtc);
            Assert.NotNull(state.LastAttemptLocalUtc);
            Assert.True(File.Exists(_licenceFile)); // only a revoked or mismatched verdict clears the licence

            Assert.False(await _sync.ReportUsageAsync(new UsageReportDto()));
        }

        [Fact]
        public async Task GraceWindowRunsFromEnrolmentOrLastSyncAndABlockedDeviceStaysBlockedWhenRefused()
        {
            var now = DateTime.UtcNow;
            _store.Save(new LicenseSyncStateDto { RequestCode = "FI-9", EnrolledUtc = now.AddDays(-13).ToString("o") });
            var late = _sync.GetStatus();
            Assert.Equal((false, 2), (late.IsGracePeriodExpired, late.DaysRemainingInGrace));
            Assert.StartsWith("Sync required soon - 2 day(s)", late.StatusMessage);

            _store.Save(new LicenseSyncStateDto { RequestCode = "FI-9", LastSuccessfulSyncServerTimeUtc = now.AddDays(-20).ToString("o"), SyncIntervalDays = 30, IsBoundToThisDevice = false });
            var synced = _sync.GetStatus();
            Assert.Equal((false, 10), (synced.IsGracePeriodExpired, synced.DaysRemainingInGrace));
            Assert.Equal("License sync is up to date.", synced.StatusMessage);
            Assert.Equal("Last synced 20 day(s) ago", synced.LastSuccessfulSyncText);
            Assert.Equal("Bound to a different device - offline login is blocked.", synced.DeviceBindingText);

            _store.Save(new LicenseSyncStateDto { RequestCode = "FI-9", EnrolledUtc = now.AddDays(-16).ToString("o") });
            Assert.True(_sync.GetStatus().IsGracePeriodExpired);
            // What the offline-login gate does: one last sync, refused here, so the device stays blocked.
            var blocked = await _sync.SyncNowAsync("1.0.0");
            Assert.True(blocked.IsGracePeriodExpired);
            Assert.Equal(0, blocked.DaysRemainingInGrace);
            Assert.StartsWith("Offline login is blocked", blocked.StatusMessage);
        }
    }
}
