/*
 * Loads and saves the app's preferences as a single AppPreferencesDto.
 */
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface ILocalPreferencesStore
    {
        AppPreferencesDto Load();
        void Save(AppPreferencesDto preferences);
    }
}
