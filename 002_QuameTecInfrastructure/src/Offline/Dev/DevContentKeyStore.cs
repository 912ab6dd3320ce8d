/*
 * Looks up a per-file content key in a JSON sidecar named after the package in the offline
 * metadata folder. Every failure returns false rather than throwing: blank IDs, a path outside the
 * folder, a missing file, unreadable JSON, an unknown file ID or bad Base64. The file bytes go
 * first to the Decrypt helper. If that throws, they are read as UTF-8 text. The resulting JSON is
 * deserialized into a Keys dictionary that maps file IDs to Base64 keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.Storage;

namespace QuameTec.Infrastructure.Offline.Dev
{
    /// <summary>
    /// Reads the <c>{packageId}.devkeys.json</c> sidecar from the offline
    /// metadata folder. The file may be obfuscated or plain JSON.
    /// </summary>
    public sealed class DevContentKeyStore : IDevContentKeyStore
    {
        public bool TryGetContentKey(string packageId, string fileId, out byte[] contentKey)
        {
            // Cleared first so that every false return leaves the out value null.
            contentKey = null;

            if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(fileId))
            {
                return false;
            }

            string metadataRoot = OfflineStoragePaths.MetadataRoot();
            string sidecarPath = Path.Combine(metadataRoot, packageId + ".devkeys.json");
            // The containment check rejects a packageId whose combined path resolves outside
            // metadataRoot, for example one containing "..\" segments or a rooted path.
            if (!IsInsideFolder(metadataRoot, sidecarPath) || !File.Exists(sidecarPath))
            {
                return false;
            }

            try
            {
                byte[] fileBytes = File.ReadAllBytes(sidecarPath);
                string json;
                // Any Decrypt failure, whatever its type, is taken to mean plain JSON. Bytes that
                // are neither make Deserialize throw, and the outer catch returns false.
                try
                {
                    json = DevContentKeyObfuscation.Decrypt(fileBytes);
                }
                catch (Exception)
                {
                    json = System.Text.Encoding.UTF8.GetString(fileBytes);
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();

                DevContentKeyFile file = serializer.Deserialize<DevContentKeyFile>(json);
                string keyBase64;
                // The deserialized Dictionary uses the default comparer, so fileId must match
                // exactly, including case. A missing Keys section or entry falls through to the
                // final false.
                if (file != null && file.Keys != null && file.Keys.TryGetValue(fileId, out keyBase64))
                {
                    // Invalid Base64 throws before the assignment, so contentKey stays null when
                    // the catch returns false.
                    contentKey = Convert.FromBase64String(keyBase64);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                string root = Path.GetFullPath(folder);
                // The trailing separator keeps a sibling such as "...\Metadata2\x" from passing a
                // prefix test against "...\Metadata".
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    root += Path.DirectorySeparatorChar;
                }
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath rejects, such as one with illegal characters, counts as
                // outside.
                return false;
            }
        }

        private sealed class DevContentKeyFile
        {
            public Dictionary<string, string> Keys { get; set; }
        }
    }
}
