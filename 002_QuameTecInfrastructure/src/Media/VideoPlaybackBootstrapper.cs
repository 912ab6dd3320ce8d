/*
 * Exposes one fixed preferred playback engine name, LibVLCSharp, and nothing else.
 */
namespace QuameTec.Infrastructure.Media
{
    public sealed class VideoPlaybackBootstrapper
    {
        public string PreferredEngine => "LibVLCSharp";
    }
}
