/*
 * Reports a fixed relative settings path under App_Data; reads and writes nothing.
 */
namespace QuameTec.Infrastructure.Persistence
{
    public sealed class LocalSettingsService
    {
        public string SettingsPath => "App_Data\\settings.json";
    }
}
