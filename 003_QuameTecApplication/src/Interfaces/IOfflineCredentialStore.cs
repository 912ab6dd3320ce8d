/*
 * Saves, loads and clears one cached credential; a server time can optionally be passed on save.
 */
using System;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IOfflineCredentialStore
    {
        void Save(AuthResultDto credential, DateTime? serverTimeUtc = null);
        AuthResultDto Load();
        void Clear();
    }
}
