/*
 * Holds a compile-time build constant, visible only inside this assembly.
 */
namespace QuameTec.Desktop.Wpf.Properties;

internal static class BuildInfo
{
    public const string BuildDate = "May 11, 2026";
}
