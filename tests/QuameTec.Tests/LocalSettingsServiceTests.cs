/*
 * Saves and reloads AppPreferencesDto through LocalSettingsService in a unique temp folder that
 * Dispose removes. It also checks that a missing or malformed file yields defaults instead of an
 * exception.
 */
using System;
using System.IO;
using QuameTec.Application.DTOs;
using QuameTec.Infrastructure.Persistence;
using Xunit;

namespace QuameTec.Tests
{
    public class LocalSettingsServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qt-settings-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void SavedPreferencesLoadBack()
        {
            // The folder is not created first, so Save must create it.
            var service = new LocalSettingsService(Path.Combine(_folder, "app-preferences.json"));
            service.Save(new AppPreferencesDto { AllowOfflinePackageDeletion = true, WasMasterModeEnabled = true });

            var loaded = service.Load();
            Assert.True(loaded.AllowOfflinePackageDeletion);
            Assert.True(loaded.WasMasterModeEnabled);
        }

        [Fact]
        public void MissingOrMalformedFileGivesDefaults()
        {
            var path = Path.Combine(_folder, "app-preferences.json");
            var service = new LocalSettingsService(path);
            // Nothing exists at the path yet, so this first Load sees a missing file.
            Assert.False(service.Load().AllowOfflinePackageDeletion);

            Directory.CreateDirectory(_folder);
            // The folder is made by hand because this test never calls Save.
            File.WriteAllText(path, "not json");
            var loaded = service.Load();
            Assert.False(loaded.AllowOfflinePackageDeletion);
            Assert.False(loaded.WasMasterModeEnabled);
        }
    }
}
