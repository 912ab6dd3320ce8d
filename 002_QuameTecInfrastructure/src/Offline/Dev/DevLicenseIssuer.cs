/*
 * Builds an OfflineLicense for a user, bound to this device's id from the key manager and carrying
 * no content keys. It then signs the license's canonical bytes with DevSigningKey and stores the
 * base64 signature on it. Every signed field must be set before canonicalisation, because changing
 * one afterwards leaves a signature that no longer matches.
 */
using System;
using System.Collections.Generic;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.License;
using QuameTec.Infrastructure.Offline.Security;

namespace QuameTec.Infrastructure.Offline.Dev
{
    /// <summary>
    /// Mints a signed OfflineLicense for the dev sidecar - no password check, no network.
    /// The issued license carries no wrapped content keys.
    /// </summary>
    public sealed class DevLicenseIssuer : IDevLicenseIssuer
    {
        private readonly IKeyManager _keyManager;

        public DevLicenseIssuer(IKeyManager keyManager)
        {
            if (keyManager == null) throw new ArgumentNullException("keyManager");

            _keyManager = keyManager;
        }

        public OfflineLicense IssueLicense(string userId, string[] allowedPackageIds, TimeSpan validity)
        {
            // A missing user id throws. Null package ids become an empty array.
            if (string.IsNullOrWhiteSpace(userId)) throw new ArgumentException("userId");

            // Both timestamps drop their sub-millisecond ticks before being signed. An expiry
            // beyond DateTime.MaxValue throws during the add.
            var now = TruncateToMilliseconds(DateTime.UtcNow);
            var expires = TruncateToMilliseconds(now.Add(validity));

            var license = new OfflineLicense
            {
                LicenseId = Guid.NewGuid().ToString("D"),
                UserId = userId,
                DeviceId = _keyManager.GetOrCreateDeviceId(),
                IssuedAtUtc = now,
                ExpiresAtUtc = expires,
                AllowedPackageIds = allowedPackageIds ?? new string[0],
                WrappedContentKeys = new Dictionary<string, string>(),
                SchemaVersion = 2,
                MaxPairedDevices = 50
            };

            // Signature is assigned after the canonical bytes are taken.
            var canonical = LicenseCanonicalizer.ComputeCanonicalBytes(license);
            // Signed with the dev private key (see DevSigningKey).
            license.Signature = Convert.ToBase64String(DevSigningKey.Sign(canonical));

            return license;
        }

        private static DateTime TruncateToMilliseconds(DateTime dt)
        {
            // Integer division floors to the millisecond and keeps the Kind. Example: 12,345,678
            // ticks / 10,000 = 1,234, and 1,234 × 10,000 = 12,340,000.
            return new DateTime(dt.Ticks / TimeSpan.TicksPerMillisecond * TimeSpan.TicksPerMillisecond, dt.Kind);
        }
    }
}
