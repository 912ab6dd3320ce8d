using System;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Session
{
    /// <summary>
    /// Keeps the offline-login credential in its own file, stored exactly as
    /// <see cref="FileUserSessionStore"/> stores the online session: Save stamps SavedAtUtc (and
    /// ServerTimeUtc when given), Load returns null when the file is missing or corrupt.
    /// </summary>
    public sealed class FileOfflineCredentialStore : IOfflineCredentialStore
    {
        private readonly FileUserSessionStore _store;

        public FileOfflineCredentialStore(string credentialFilePath)
        {
            _store = new FileUserSessionStore(credentialFilePath);
        }

        public void Save(AuthResultDto credential, DateTime? serverTimeUtc = null)
        {
            _store.Save(credential, serverTimeUtc);
        }

        public AuthResultDto Load()
        {
            return _store.Load();
        }

        public void Clear()
        {
            _store.Clear();
        }
    }
}
