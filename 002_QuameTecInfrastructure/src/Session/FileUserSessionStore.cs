/*
 * Keeps one authentication result as JSON in a single file. Save stamps the result with times and
 * replaces the file, Load reads it back or returns null, and Clear deletes it.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Session
{
    public sealed class FileUserSessionStore : IUserSessionStore
    {
        private readonly string _sessionFilePath;

        public FileUserSessionStore(string sessionFilePath)
        {
            _sessionFilePath = sessionFilePath;
        }

        public void Save(AuthResultDto authResult, DateTime? serverTimeUtc = null)
        {
            string directory = Path.GetDirectoryName(_sessionFilePath);
            // GetDirectoryName gives an empty string for a bare file name; then no folder is
            // created and the file lands in the working directory.
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The stamps are written onto the caller's own object. ServerTimeUtc keeps its earlier
            // value when no server time is passed.
            authResult.SavedAtUtc = DateTime.UtcNow.ToString("o");
            if (serverTimeUtc.HasValue) authResult.ServerTimeUtc = serverTimeUtc.Value.ToString("o");

            var serializer = new DataContractJsonSerializer(typeof(AuthResultDto));
            // FileMode.Create truncates any earlier session, and FileShare.None keeps other
            // readers out while it is written.
            using (var stream = new FileStream(_sessionFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.WriteObject(stream, authResult);
            }
        }

        public AuthResultDto Load()
        {
            if (!File.Exists(_sessionFilePath))
            {
                return null;
            }

            try
            {
                var serializer = new DataContractJsonSerializer(typeof(AuthResultDto));
                using (var stream = new FileStream(_sessionFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return serializer.ReadObject(stream) as AuthResultDto;
                }
            }
            catch
            {
                // A file that cannot be opened or parsed is deleted, so the next Load returns null
                // at the File.Exists check.
                Clear();
                return null;
            }
        }

        public void Clear()
        {
            if (File.Exists(_sessionFilePath))
            {
                File.Delete(_sessionFilePath);
            }
        }
    }
}
