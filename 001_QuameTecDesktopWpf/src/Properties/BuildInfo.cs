/*
 * Exposes one compile-time string constant, a build date, to code within this assembly.
 */
namespace QuameTec.Desktop.Wpf.Properties;

internal static class BuildInfo
{
    public const string BuildDate = "December 05, 2026";
}
