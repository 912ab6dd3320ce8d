using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using QuameTec.Domain.Entities;
namespace QuameTec.Infrastructure.Offline.License
{
    /// <summary>
    /// Deterministic canonical representation of an <see cref="OfflineLicense"/>
    /// used for digital signatures.
    /// 
    /// The canonical form is a pipe-delimited UTF-8 string of the signed fields;
    /// wrapped content keys are appended in ordinal key order.
    /// </summary>
    internal static class LicenseCanonicalizer
    {
        /// <summary>
        /// Any change to the field order, the separators or the date format changes the signed
        /// bytes and makes every license issued earlier fail to verify.
        /// </summary>
        internal static byte[] ComputeCanonicalBytes(OfflineLicense license)
        {
            var sb = new StringBuilder();

            // Core Payload Properties
            sb.Append(license.LicenseId).Append('|');
            sb.Append(license.UserId).Append('|');
            sb.Append(license.DeviceId).Append('|');
            // The round-trip "o" format keeps ticks and the DateTimeKind, so the text stays the
            // same from one machine to the next.
            sb.Append(license.IssuedAtUtc.ToString("o")).Append('|');
            sb.Append(license.ExpiresAtUtc.ToString("o")).Append('|');
            sb.Append(license.SchemaVersion).Append('|');

            var packages = license.AllowedPackageIds ?? new string[] { };
            sb.Append(string.Join(",", packages));
            sb.Append('|');

            // MaxPairedDevices is signed only from schema 2 onward, so schema 1 licenses keep
            // their original bytes.
            if (license.SchemaVersion >= 2)
            {
                sb.Append(license.MaxPairedDevices).Append('|');
            }

            if (license.WrappedContentKeys != null)
            {
                // Ordinal ordering makes the output independent of the dictionary's order and of
                // the current culture.
                foreach (var kv in license.WrappedContentKeys.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
                }
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Serializes the entire model (including the signature) for offline storage using
        /// the standard DataContractJsonSerializer.
        /// </summary>
        internal static byte[] SerializeFull(OfflineLicense license)
        {
            var serializer = new DataContractJsonSerializer(typeof(OfflineLicense));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, license);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Deserializes a full license model using the standard DataContractJsonSerializer.
        /// </summary>
        internal static OfflineLicense Deserialize(byte[] json)
        {
            var serializer = new DataContractJsonSerializer(typeof(OfflineLicense));
            using (var ms = new MemoryStream(json))
            {
                return serializer.ReadObject(ms) as OfflineLicense;
            }
        }
    }
}
