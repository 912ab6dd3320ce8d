using System;
using System.IO;
using System.Reflection;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Dev;
using QuameTec.Infrastructure.Offline.License;
using QuameTec.Infrastructure.Offline.Security;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>
    /// The licence behind offline login: KeyManager, LicenseManager and DevLicenseIssuer as ServiceRegistry wires
    /// them, on device.key / device.lic in a temp folder (their file-path constructors are internal, reached by reflection).
    /// </summary>
    public sealed class OfflineLicenceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qt-licence-" + Guid.NewGuid().ToString("N"));
        private readonly string _licenceFile;
        private readonly IKeyManager _keys;
        private readonly ILicenseManager _licences;

        public OfflineLicenceTests()
        {
            _licenceFile = Path.Combine(_folder, "device.lic");
            _keys = Create<IKeyManager>(typeof(KeyManager), new IntegrityValidator(), Path.Combine(_folder, "device.key"));
            _licences = Create<ILicenseManager>(typeof(LicenseManager), _keys, _licenceFile);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        private static T Create<T>(Type type, params object[] args)
        {
            return (T)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, args, null);
        }

        [Fact]
        public void WithoutTheSigningKeyNoLicenceIsIssuedSoOfflineLoginFindsNone()
        {
            Assert.Equal("Missing", _licences.CheckAutoLogin().Status);

            // DevSigningKey carries a placeholder, not a private key: issuing fails (the view model swallows this in
            // RefreshOfflineLicenseEntitlementsAsync) and nothing is persisted.
            Assert.Throws<FormatException>(() => new DevLicenseIssuer(_keys).IssueLicense("user-1", new[] { "pkg-1" }, TimeSpan.FromDays(365)));
            Assert.Equal("Missing", _licences.CheckAutoLogin().Status);

            // The device id the issuer binds to is kept in device.key and read back by a new KeyManager.
            var deviceId = _keys.GetOrCreateDeviceId();
            Assert.Equal(deviceId, Create<IKeyManager>(typeof(KeyManager), new IntegrityValidator(), Path.Combine(_folder, "device.key")).GetOrCreateDeviceId());
        }

        [Fact]
        public void CorruptForeignOrUnsignedLicenceIsTampered()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllBytes(_licenceFile, new byte[] { 1, 2, 3, 4 });
            var corrupt = _licences.CheckAutoLogin();
            Assert.Equal("Tampered", corrupt.Status);
            Assert.Contains("could not be unprotected", corrupt.ErrorMessage);

            var licence = new OfflineLicense
            {
                LicenseId = "L-1", UserId = "user-1", DeviceId = "another-device", IssuedAtUtc = DateTime.UtcNow,
                ExpiresAtUtc = DateTime.UtcNow.AddDays(30), AllowedPackageIds = new[] { "pkg-1" }, SchemaVersion = 2,
                MaxPairedDevices = 5, Signature = Convert.ToBase64String(new byte[64])
            };
            _licences.PersistLicense(licence);
            var foreign = _licences.CheckAutoLogin();
            Assert.Equal("Tampered", foreign.Status);
            Assert.Contains("bound to a different device", foreign.ErrorMessage);

            licence.DeviceId = _keys.GetOrCreateDeviceId();
            _licences.PersistLicense(licence);
            // Under Mono, ECDsa.ImportParameters throws NotImplementedException inside OfflineSignature.Verify:
            // there the test can only show the signature check is reached.
            if (Type.GetType("Mono.Runtime") != null)
            {
                Assert.Throws<NotImplementedException>(() => _licences.CheckAutoLogin());
            }
            else
            {
                var unsigned = _licences.CheckAutoLogin();
                Assert.Equal("Tampered", unsigned.Status);
                Assert.Contains("signature verification failed", unsigned.ErrorMessage);
            }

            _licences.ClearLicense();
            Assert.Equal("Missing", _licences.CheckAutoLogin().Status);
        }
    }
}
