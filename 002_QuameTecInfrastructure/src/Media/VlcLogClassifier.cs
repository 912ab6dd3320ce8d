using System;
using System.Text.RegularExpressions;

namespace QuameTec.Infrastructure.Media
{
    /// <summary>
    /// Reads LibVLC log lines for the player: which vout display module is in use, which errors are
    /// harmless, which concern the video output, and hides the loopback playback token.
    /// </summary>
    public static class VlcLogClassifier
    {
        private static readonly Regex VoutModuleLine = new Regex("using vout display module \"([^\"]+)\"", RegexOptions.CultureInvariant);

        // The loopback URL carries a 32-character hex token (PlaybackRegistry).
        private static readonly Regex PlaybackToken = new Regex("[0-9a-fA-F]{32}", RegexOptions.CultureInvariant);

        // Video output modules LibVLC 3 uses on Windows.
        private static readonly string[] VoutModules = { "direct3d11", "direct3d9", "directdraw", "wingdi", "glwin32", "wgl", "gl" };

        // Error lines normal playback writes: { module (null: any), text in the message }.
        private static readonly string[][] BenignErrors =
        {
            new[] { "direct3d11", "SetThumbNailClip failed" },   // the taskbar thumbnail of an embedded window, when the vout closes
            new[] { null, "Failed to set on top" },               // an embedded window cannot be put on top
            new[] { null, "is called too late" },                 // PCR late: LibVLC raises its own pts delay
            new[] { null, "Could not convert timestamp" }         // decoder timing right after a seek
        };

        /// <summary>The module name from LibVLC's "using vout display module" line, or null for any other line.</summary>
        public static string TryParseVoutModule(string message)
        {
            if (message == null) return null;
            Match match = VoutModuleLine.Match(message);
            return match.Success ? match.Groups[1].Value : null;
        }

        public static bool IsBenignPlaybackNoise(string module, string message)
        {
            if (message == null) return false;
            foreach (string[] benign in BenignErrors)
            {
                if (benign[0] != null && !string.Equals(benign[0], module, StringComparison.OrdinalIgnoreCase)) continue;
                if (message.IndexOf(benign[1], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>Replaces every playback token in the message with "[token]".</summary>
        public static string RedactPlaybackToken(string message)
        {
            return message == null ? null : PlaybackToken.Replace(message, "[token]");
        }

        /// <summary>An error from a vout display module, or one whose text speaks of the video output or display.</summary>
        public static bool IsVoutError(string module, string message)
        {
            if (module != null && Array.IndexOf(VoutModules, module.ToLowerInvariant()) >= 0) return true;
            if (message == null) return false;
            return message.IndexOf("vout", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("video output", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("display", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
