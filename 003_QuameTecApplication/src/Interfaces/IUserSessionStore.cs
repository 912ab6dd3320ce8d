/*
 * Saves, loads and clears one AuthResultDto session, with an optional server time on save; Load
 * can return null.
 */
using System;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IUserSessionStore
    {
        void Save(AuthResultDto authResult, DateTime? serverTimeUtc = null);
        AuthResultDto? Load();
        void Clear();
    }
}
