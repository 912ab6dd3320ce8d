/*
 * Round-trips a session through FileUserSessionStore in a unique temp folder that Dispose removes.
 * It also checks that a truncated session file loads as null and is deleted.
 */
using System;
using System.IO;
using QuameTec.Application.DTOs;
using QuameTec.Infrastructure.Session;
using Xunit;

namespace QuameTec.Tests
{
    public class FileUserSessionStoreTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qt-session-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void SavedSessionLoadsBackWithItsTimestampsAndClears()
        {
            // The nested folder does not exist yet, so Save must create the missing directories
            // for the later Load to succeed.
            var path = Path.Combine(_folder, "nested", "session.json");
            var store = new FileUserSessionStore(path);
            var serverTime = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            store.Save(new AuthResultDto { IsSuccess = true, AccessToken = "tok", Session = new AuthSessionDto { UserId = "42", DisplayName = "Asha" } }, serverTime);
            var loaded = store.Load();

            Assert.True(loaded.IsSuccess);
            Assert.Equal("tok", loaded.AccessToken);
            Assert.Equal("42", loaded.Session.UserId);
            // The server time passed to Save comes back as its round-trip ("o") text, so the exact
            // UTC instant is kept.
            Assert.Equal(serverTime.ToString("o"), loaded.ServerTimeUtc);
            Assert.False(string.IsNullOrEmpty(loaded.SavedAtUtc));

            store.Clear();
            Assert.Null(store.Load());
        }

        [Fact]
        public void CorruptSessionFileLoadsAsNullAndIsDeleted()
        {
            Directory.CreateDirectory(_folder);
            var path = Path.Combine(_folder, "session.json");
            // The text is cut off after the colon, so the file is not valid JSON.
            File.WriteAllText(path, "{ \"token\": ");

            Assert.Null(new FileUserSessionStore(path).Load());
            Assert.False(File.Exists(path));
        }
    }
}
