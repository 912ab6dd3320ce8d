using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Offline.Pairing;
using QuameTec.Infrastructure.Offline.Providers;
using Xunit;

// The Master's and the client's fixed ports (51823-51825) lie in the range the OS hands out to
// other tests' sockets, and several tests share per-user files: run test classes one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuameTec.Tests
{
    /// <summary>
    /// Master and client on 127.0.0.1 only. PairingConfigurationService and MasterHostingService
    /// have no file-location seam, so these tests use their real files under LocalApplicationData
    /// and delete them afterwards.
    /// </summary>
    public class PairingTests : IDisposable
    {
        /// <summary>
        /// Each byte equals its index (0 to 199), so the expected bytes at any offset are easy to
        /// predict. At 200 bytes, a 100-byte read from offset 150 runs into the end and can only
        /// return 50.
        /// </summary>
        private static readonly byte[] Content = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
        /// <summary>
        /// The master's paired-device list on disk. It is deleted around every test so that
        /// pairings never carry over from one test to the next.
        /// </summary>
        private static readonly string MasterFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameTec", "master-paired-devices.json");

        /// <summary>
        /// The real configuration service on per-user storage. Dispose clears it again.
        /// </summary>
        private readonly PairingConfigurationService _config = new PairingConfigurationService();
        private readonly MasterHostingService _master;
        /// <summary>
        /// The delegate runs each action it is handed straight away on the calling thread, so
        /// listener callbacks need no UI dispatcher.
        /// </summary>
        private readonly PairedClientCommandListener _listener = new PairedClientCommandListener(a => a());
        private readonly PairingDiscoveryService _discovery = new PairingDiscoveryService();

        public PairingTests()
        {
            // Removed before the master is created, so no device paired by an earlier run is
            // present when it is built.
            File.Delete(MasterFile);
            // The stubs below fix the master's user, licensed packages, content bytes and request
            // code that the assertions expect.
            _master = new MasterHostingService(new Provider(), new Credentials(), new Licence(), new Sync(), a => a());
        }

        public void Dispose()
        {
            // Both services are stopped before their files are deleted, so neither is still
            // running when its state is removed.
            _master.Stop();
            _listener.Stop();
            _config.ClearConfiguration();
            File.Delete(MasterFile);
        }

        /// <summary>
        /// The client request is started without awaiting it, because it only completes once the
        /// master side accepts or rejects. Awaiting it first would leave nobody to answer. A
        /// commandPort of 0 is used for clients that have no listener of their own.
        /// </summary>
        private async Task<PairingResultDto> Pair(DiscoveredMasterDto master, string clientId, int commandPort, bool accept)
        {
            Task<PairingResultDto> pairing = _discovery.RequestPairingAsync(master, clientId, clientId + "-pc", commandPort);
            // SpinUntil returns false after 10 s, so a request that never arrives fails the
            // assertion instead of hanging the test.
            Assert.True(SpinWait.SpinUntil(() => _master.PendingRequests.Any(r => r.ClientId == clientId), 10000));
            // Single throws if the same client id is pending twice.
            PendingPairingRequestDto request = _master.PendingRequests.Single(r => r.ClientId == clientId);
            Assert.Equal("127.0.0.1", request.ClientIpAddress);
            if (accept) _master.Accept(request.RequestId); else _master.Reject(request.RequestId);
            return await pairing;
        }

        [Fact]
        public async Task PairedClientReadsMastersEntitledContentUntilRevoked()
        {
            // Completed by the listener's first callback. TrySetResult ignores any later messages.
            var forced = new TaskCompletionSource<string>();
            int commandPort = _listener.Start(m => forced.TrySetResult(m), m => { });
            // Calling Start a second time must report the same port, so the running listener is
            // reused rather than replaced.
            Assert.Equal(commandPort, _listener.Start(m => forced.TrySetResult(m), m => { }));
            // The test treats a null return from Start as a successful start.
            Assert.Null(_master.Start());

            DiscoveredMasterDto master = await _discovery.ProbeHostAsync("127.0.0.1");
            Assert.Equal(_master.ActivePort, master.Port);
            Assert.Equal(Environment.MachineName, master.DeviceName);

            // Supplies the ClientId the master will record. The third test shows that this id
            // stays the same between calls.
            PairingConfigurationDto config = _config.GetConfiguration();
            PairingResultDto result = await Pair(master, config.ClientId, commandPort, accept: true);
            Assert.True(result.Approved);
            // Comes from the Sync stub's GetTrackedRequestCode.
            Assert.Equal("RC-7", result.MasterRequestCode);
            Assert.Equal(config.ClientId, _master.PairedDevices.Single().ClientId);

            config.MasterIpAddress = master.IpAddress;
            config.Port = master.Port;
            // The address, port and token are saved so that PairedLanContentProvider, built from
            // the same configuration service, can reach the master.
            _config.SaveConfiguration(config, result.Token);

            AuthResultDto session = await _discovery.FetchMasterSessionAsync(config, result.Token);
            Assert.True(session.IsSuccess);
            Assert.Equal("user-1", session.Session.UserId);
            // The Credentials stub's session holds the access token "master-only". The client is
            // expected to receive the user id but not that token.
            Assert.Null(session.AccessToken);

            // NoDevKeys answers false for every lookup.
            var provider = new PairedLanContentProvider(_config, new NoDevKeys());
            Assert.True((await provider.CheckAvailabilityAsync()).IsAvailable);
            Assert.True((await provider.ValidateSessionAsync()).IsValid);
            OfflineContentItemDto item = (await provider.GetContentAsync()).Single(); // p2 is not licensed
            Assert.Equal("p1", item.PackageId);
            // The value-until date from the Provider stub's p1 item has to arrive unchanged on the
            // client.
            Assert.Equal(new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc), item.ValidUntilUtc);
            using (Stream stream = provider.OpenEncryptedStream(item))
            {
                // The stream must be seekable. From offset 150, only 50 of the 100 requested bytes
                // exist, so the comparison passes only if one Read returns exactly those 50 bytes,
                // 150 to 199.
                stream.Seek(150, SeekOrigin.Begin);
                byte[] tail = new byte[100];
                int n = stream.Read(tail, 0, tail.Length);
                Assert.Equal(Content.Skip(150).ToArray(), tail.Take(n).ToArray());
            }

            // Revoking is expected to push a message containing "revoked" to the client's command
            // listener within 10 s.
            _master.Revoke(config.ClientId);
            // WhenAny returns whichever task finishes first. If the 10 s delay wins, Assert.Same
            // fails.
            Assert.Same(forced.Task, await Task.WhenAny(forced.Task, Task.Delay(10000)));
            Assert.Contains("revoked", await forced.Task);
            Assert.True((await provider.ValidateSessionAsync()).IsRevoked);
            // After revocation, the same token must no longer obtain a session.
            Assert.False((await _discovery.FetchMasterSessionAsync(config, result.Token)).IsSuccess);
        }

        [Fact]
        public async Task MasterHonoursLimitAndRejectAndTellsClientsWhenItStops()
        {
            // Bound to the listener's second callback, which should fire when the master stops.
            var offline = new TaskCompletionSource<string>();
            int commandPort = _listener.Start(m => { }, m => offline.TrySetResult(m));
            Assert.Null(_master.Start());
            // Set after Start, so only one paired client is allowed.
            _master.MaxPairedClients = 1;
            DiscoveredMasterDto master = await _discovery.ProbeHostAsync("127.0.0.1");

            // Only "a" registers the real command port, so "a" is the client that should receive
            // the offline message.
            Assert.True((await Pair(master, "a", commandPort, accept: true)).Approved);
            // The master accepts, but because the limit of one is already reached, the result must
            // be a denial with no token.
            PairingResultDto overLimit = await Pair(master, "b", 0, accept: true);
            Assert.False(overLimit.Approved);
            Assert.Null(overLimit.Token);
            Assert.False((await Pair(master, "c", 0, accept: false)).Approved);
            // Neither the over-limit client nor the rejected client may be added to the list.
            Assert.Single(_master.PairedDevices);

            // Stopping is expected to tell paired clients, with a message containing "offline",
            // within 10 s.
            _master.Stop();
            Assert.False(_master.IsRunning);
            Assert.Same(offline.Task, await Task.WhenAny(offline.Task, Task.Delay(10000)));
            Assert.Contains("offline", await offline.Task);
        }

        [Fact]
        public void ConfigurationKeepsClientIdAndTokenUntilCleared()
        {
            // Cleared first, since the file can outlive a previous test.
            _config.ClearConfiguration();
            PairingConfigurationDto config = _config.GetConfiguration();
            Assert.False(config.HasStoredToken);
            // A second read returns the same id, so the id is kept rather than generated anew on
            // each call.
            Assert.Equal(config.ClientId, _config.GetConfiguration().ClientId);

            config.MasterIpAddress = "127.0.0.1";
            _config.SaveConfiguration(config, "secret");
            config.MasterRequestCode = "RC-9";
            // Saving with a null token has to keep the stored token ("secret") while the other
            // fields, such as the request code, are updated.
            _config.SaveConfiguration(config, null);

            string token;
            Assert.True(_config.GetConfiguration().HasStoredToken);
            Assert.True(_config.TryGetDecryptedToken(out token));
            Assert.Equal("secret", token);
            Assert.Equal("RC-9", _config.GetConfiguration().MasterRequestCode);

            // Clearing removes both the token and the saved master address.
            _config.ClearConfiguration();
            Assert.False(_config.TryGetDecryptedToken(out token));
            Assert.Null(_config.GetConfiguration().MasterIpAddress);
        }

        /// <summary>
        /// Lists two items, only one of which the Licence stub allows. Every stream it opens reads
        /// the same 200 Content bytes.
        /// </summary>
        private sealed class Provider : IContentProvider
        {
            public ContentSourceMode Mode { get { return ContentSourceMode.Local; } }

            public Task<ContentProviderAvailabilityDto> CheckAvailabilityAsync()
            {
                return Task.FromResult(new ContentProviderAvailabilityDto { IsAvailable = true });
            }

            public Task<IList<OfflineContentItemDto>> GetContentAsync()
            {
                IList<OfflineContentItemDto> items = new List<OfflineContentItemDto>
                {
                    new OfflineContentItemDto { PackageId = "p1", FileId = "f1", Title = "One", SizeBytes = Content.Length, ValidUntilUtc = new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc) },
                    new OfflineContentItemDto { PackageId = "p2", FileId = "f2", Title = "Two", SizeBytes = Content.Length }
                };
                return Task.FromResult(items);
            }

            public bool TryGetContentKey(OfflineContentItemDto item, out byte[] contentKey)
            {
                // Always reports a key as available, so the master never finds an item without
                // one.
                contentKey = new byte[32];
                return true;
            }

            public Stream OpenEncryptedStream(OfflineContentItemDto item)
            {
                // A new read-only stream is made per call, so each reader starts at position 0.
                return new MemoryStream(Content, false);
            }
        }

        private sealed class Credentials : IOfflineCredentialStore
        {
            public void Save(AuthResultDto credential, DateTime? serverTimeUtc = null) { }
            public void Clear() { }

            public AuthResultDto Load()
            {
                // Always returns a successful login for "user-1", together with an access token
                // that the client must never receive.
                return new AuthResultDto { IsSuccess = true, AccessToken = "master-only", Session = new AuthSessionDto { UserId = "user-1" } };
            }
        }

        private sealed class Licence : ILicenseManager
        {
            public LicenseCheckResultDto CheckAutoLogin()
            {
                // Only "p1" is allowed, which is why the paired client sees a single item.
                return new LicenseCheckResultDto { Status = "Valid", License = new OfflineLicense { AllowedPackageIds = new[] { "p1" } } };
            }

            public void PersistLicense(OfflineLicense license) { }
            public void ClearLicense() { }
        }

        private sealed class Sync : ILicenseSyncService
        {
            /// <summary>
            /// The request code the master is expected to pass on to clients on approval.
            /// </summary>
            public string GetTrackedRequestCode() { return "RC-7"; }
            /// <summary>
            /// Both status methods throw NotSupportedException. The flows above run without calling
            /// them.
            /// </summary>
            public Task<LicenseSyncStatusDto> SyncNowAsync(string appVersion = null) { throw new NotSupportedException(); }
            public LicenseSyncStatusDto GetStatus() { throw new NotSupportedException(); }
            public void BeginTracking(string requestCode) { }
            /// <summary>
            /// Task.FromResult(0) gives an already completed Task.
            /// </summary>
            public Task ReportLanSharingAsync(bool isMasterModeEnabled, IEnumerable<PairedDeviceDto> pairedClients) { return Task.FromResult(0); }
            public Task<bool> ReportUsageAsync(UsageReportDto usageReport) { return Task.FromResult(false); }
        }

        private sealed class NoDevKeys : IDevContentKeyStore
        {
            /// <summary>
            /// Reports no key for any package or file.
            /// </summary>
            public bool TryGetContentKey(string packageId, string fileId, out byte[] contentKey)
            {
                contentKey = null;
                return false;
            }
        }
    }
}
