using System;
using System.IO;

namespace QuameTec.Infrastructure.Media
{
    /// <summary>
    /// Keeps the vout module the player last fell back to, so the next launch starts on it:
    /// the <see cref="VoutChoice"/> name in <c>%LOCALAPPDATA%\QuameTec\playback-vout.txt</c>.
    /// </summary>
    public sealed class PlaybackSettingsStore
    {
        private readonly string _filePath;

        public PlaybackSettingsStore()
        {
            _filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuameTec", "playback-vout.txt");
        }

        /// <summary><see cref="VoutChoice.Default"/> when nothing, or no known name, was saved.</summary>
        public VoutChoice LoadSavedVout()
        {
            if (!File.Exists(_filePath)) return VoutChoice.Default;
            VoutChoice vout;
            string text = File.ReadAllText(_filePath).Trim();
            if (Enum.TryParse(text, out vout) && Enum.IsDefined(typeof(VoutChoice), vout)) return vout;
            return VoutChoice.Default;
        }

        public void SaveVout(VoutChoice vout)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            File.WriteAllText(_filePath, vout.ToString());
        }
    }
}
