/*
 * Stores app preferences as a JSON file at a fixed path. Load falls back to defaults when the file
 * is missing or unreadable, and Save overwrites the file, creating its directory if needed.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Persistence
{
    public sealed class LocalSettingsService : ILocalPreferencesStore
    {
        private readonly string _settingsFilePath;

        public LocalSettingsService(string settingsFilePath)
        {
            _settingsFilePath = settingsFilePath;
        }

        public AppPreferencesDto Load()
        {
            if (!File.Exists(_settingsFilePath))
            {
                return new AppPreferencesDto();
            }

            try
            {
                var serializer = new DataContractJsonSerializer(typeof(AppPreferencesDto));
                using (var stream = new FileStream(_settingsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return serializer.ReadObject(stream) as AppPreferencesDto ?? new AppPreferencesDto();
                }
            }
            catch
            {
                return new AppPreferencesDto();
            }
        }

        public void Save(AppPreferencesDto preferences)
        {
            var directoryName = Path.GetDirectoryName(_settingsFilePath);
            // A bare file name has no directory part, so no directory is created and the file is
            // written relative to the current directory.
            if (!string.IsNullOrWhiteSpace(directoryName) && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            var serializer = new DataContractJsonSerializer(typeof(AppPreferencesDto));
            // FileMode.Create truncates an existing file, and unlike Load, any I/O or
            // serialization exception here reaches the caller.
            using (var stream = new FileStream(_settingsFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                serializer.WriteObject(stream, preferences);
            }
        }
    }
}
