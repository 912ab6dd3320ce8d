/*
 * Mutable value type recording one timestamped reading: playing and buffering flags, TimeMs,
 * VoutCount and DisplayedPictures.
 */
using System;
using QuameTec.Application.Services;

namespace QuameTec.Infrastructure.Media
{
    public struct PlaybackSample
    {
        public DateTime At;
        public bool IsPlaying;
        public bool IsBuffering;
        public long TimeMs;
        public int VoutCount;
        public int DisplayedPictures;
    }
}
