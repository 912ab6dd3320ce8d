using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;

namespace QuameTec.Infrastructure.Offline.UsbImport
{
    // Reads manifest.json.
    // Note: the JSON deserialization here does NOT confirm the manifest is untampered -
    // callers must verify the detached signature before trusting any
    // field returned from this method.
    public sealed class ManifestReader : IManifestReader
    {
        // PackagedAtUtc may arrive as an ISO-8601 round-trip string
        // (e.g. "2026-05-30T15:19:33.5237966Z"). DataContractJsonSerializer only
        // understands the "/Date(N)/" wire format and rejects ISO-8601.
        // Convert at parse time without mutating the file on disk (signature would change).
        private static readonly Regex PackagedAtUtcPattern =
            new Regex(
                "\"PackagedAtUtc\"\\s*:\\s*\"(?!/Date\\()([^\"]+)\"",
                RegexOptions.Compiled);

        public OfflineManifest ReadManifest(string manifestJsonPath)
        {
            // Blank paths are rejected before File.Exists, which would simply return false.
            if (string.IsNullOrWhiteSpace(manifestJsonPath)) throw new ArgumentException("manifestJsonPath");
            if (!File.Exists(manifestJsonPath))
            {
                throw new FileNotFoundException("Manifest file not found.", manifestJsonPath);
            }

            string rawJson;
            using (StreamReader reader = new StreamReader(manifestJsonPath, Encoding.UTF8))
            {
                rawJson = reader.ReadToEnd();
            }

            // Must run before deserialization; otherwise an ISO-8601 PackagedAtUtc makes
            // ReadObject throw.
            rawJson = NormalizePackagedAtUtc(rawJson);

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(OfflineManifest));
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(rawJson)))
            {
                OfflineManifest manifest = serializer.ReadObject(ms) as OfflineManifest;
                // A manifest without a PackageId is rejected because it is used as the catalog key
                // and content folder name.
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.PackageId))
                {
                    throw new InvalidDataException("Manifest file did not contain a valid package id.");
                }
                return manifest;
            }
        }

        /// <summary>
        /// Example: "2026-05-30T15:19:33Z" becomes "/Date(1780154373000)/", milliseconds since the
        /// Unix epoch.
        /// </summary>
        private static string NormalizePackagedAtUtc(string json)
        {
            return PackagedAtUtcPattern.Replace(json, match =>
            {
                string isoValue = match.Groups[1].Value;
                DateTime utc;
                if (!DateTime.TryParse(
                        isoValue,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal |
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                        out utc))
                {
                    // Unparseable values are left untouched so the serializer reports the error
                    // rather than this method.
                    return match.Value;
                }

                DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Sub-millisecond precision is truncated by the cast to long.
                long unixMilliseconds = (long)(utc.ToUniversalTime() - unixEpoch).TotalMilliseconds;
                // The replacement drops the original whitespace around the colon, which is
                // harmless because only the in-memory copy changes.
                return "\"PackagedAtUtc\":\"/Date("
                    + unixMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ")/\"";
            });
        }
    }
}
