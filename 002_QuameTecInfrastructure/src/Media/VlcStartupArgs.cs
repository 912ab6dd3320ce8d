using System.Collections.Generic;

namespace QuameTec.Infrastructure.Media
{
    /// <summary>
    /// Command-line options for a new LibVLC instance.
    /// </summary>
    public static class VlcStartupArgs
    {
        /// <summary>
        /// The marq sub-source is always loaded, because the player's watermark only sets marq-*
        /// values and never enables the filter itself; the logo sub-source is added when
        /// <paramref name="logoPath"/> names a file. The media title (a loopback URL with its token)
        /// is never drawn over the video. A weak machine skips the H.264 loop filter, a compatibility
        /// machine decodes in software; <paramref name="vout"/> picks the display module, Default
        /// leaves the choice to LibVLC.
        /// </summary>
        public static string[] Build(PlaybackMachineClass machineClass, VoutChoice vout, string logoPath)
        {
            var args = new List<string> { "--no-video-title-show" };
            if (string.IsNullOrEmpty(logoPath))
            {
                args.Add("--sub-source=marq");
            }
            else
            {
                args.Add("--sub-source=marq:logo");
                args.Add("--logo-file=" + logoPath);
            }

            if (machineClass == PlaybackMachineClass.Weak) args.Add("--avcodec-skiploopfilter=4");
            else if (machineClass == PlaybackMachineClass.Compatibility) args.Add("--avcodec-hw=none");

            switch (vout)
            {
                case VoutChoice.Direct3D9: args.Add("--vout=direct3d9"); break;
                case VoutChoice.DirectDraw: args.Add("--vout=directdraw"); break;
                case VoutChoice.WinstoreCompatible: args.Add("--vout=direct3d11"); break;
            }
            return args.ToArray();
        }
    }
}
