/*
 * Signs and checks an offline identity (user id, mobile number, display name) as a base64 ECDSA
 * signature. Sign and Verify build the same UTF-8 canonical bytes, so any change to CanonicalBytes
 * makes every earlier signature fail. Sign uses DevSigningKey, and Verify hands the check to
 * OfflineSignature.
 */
using System;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.Security;

namespace QuameTec.Infrastructure.Offline.Dev
{
    /// <summary>
    /// Dev offline-identity signer behind the IOfflineIdentitySigner boundary. Signs
    /// with the dev key (<see cref="DevSigningKey"/>) and verifies through
    /// OfflineSignature.
    /// </summary>
    public sealed class DevIdentitySigner : IOfflineIdentitySigner
    {
        public string Sign(string userId, string mobileNumber, string displayName)
        {
            var canonical = CanonicalBytes(userId, mobileNumber, displayName);
            return Convert.ToBase64String(DevSigningKey.Sign(canonical));
        }

        public bool Verify(string userId, string mobileNumber, string displayName, string signatureBase64)
        {
            // Blank or non-base64 signatures return false instead of throwing.
            if (string.IsNullOrWhiteSpace(signatureBase64)) return false;

            byte[] sig;
            try
            {
                sig = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException)
            {
                return false;
            }

            var canonical = CanonicalBytes(userId, mobileNumber, displayName);
            return OfflineSignature.Verify(canonical, sig);
        }

        // Length-prefixed canonical form with a "3|" header.
        private static byte[] CanonicalBytes(string userId, string mobileNumber, string displayName)
        {
            // Each value is prefixed by its UTF-16 length, so '|' or ':' inside a value can't
            // shift field boundaries. Example: ("u1", "555", null) gives "3|2:u1|3:555|0:". Null
            // and empty encode the same way.
            var s = string.Format(
                "{0}|{1}:{2}|{3}:{4}|{5}:{6}",
                "3",
                (userId ?? string.Empty).Length, userId ?? string.Empty,
                (mobileNumber ?? string.Empty).Length, mobileNumber ?? string.Empty,
                (displayName ?? string.Empty).Length, displayName ?? string.Empty);
            return System.Text.Encoding.UTF8.GetBytes(s);
        }
    }
}
