using System;

namespace QuameTec.Infrastructure.Media
{
    /// <summary>
    /// The <see cref="PlaybackMachineClass"/> of this machine, worked out once per run:
    /// Windows older than 8 (6.2) is <see cref="PlaybackMachineClass.Compatibility"/>, since its
    /// graphics stack is the one most likely to lose the picture; otherwise two or fewer logical
    /// processors is <see cref="PlaybackMachineClass.Weak"/>; anything else is
    /// <see cref="PlaybackMachineClass.Normal"/>.
    /// </summary>
    public static class PlaybackHardwareProfile
    {
        private static readonly Lazy<PlaybackMachineClass> _current = new Lazy<PlaybackMachineClass>(Detect);

        public static PlaybackMachineClass Current => _current.Value;

        private static PlaybackMachineClass Detect()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT && os.Version < new Version(6, 2)) return PlaybackMachineClass.Compatibility;
            if (Environment.ProcessorCount <= 2) return PlaybackMachineClass.Weak;
            return PlaybackMachineClass.Normal;
        }
    }
}
