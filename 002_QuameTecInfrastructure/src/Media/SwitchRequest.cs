using System;

namespace QuameTec.Infrastructure.Media
{
    /// <summary>
    /// One play or stop for <see cref="MediaSwitchQueue"/>. A request that never runs (superseded by a
    /// later one, or reaching a disposed player) is released through <see cref="Dropped"/>.
    /// </summary>
    public sealed class SwitchRequest
    {
        /// <summary>Gives the media URI on the switch thread, right before it is played.</summary>
        public Func<Uri> ResolveUri { get; set; }

        /// <summary>The caller's own state for this request (the player's session).</summary>
        public object Tag { get; set; }

        public bool IsOffline { get; set; }
        public bool IsPairedSource { get; set; }
        public bool IsStop { get; set; }

        /// <summary>Position to seek to once playback runs; 0 plays from the start.</summary>
        public long StartTimeMs { get; set; }

        /// <summary>Releases what the request owns when it will never run.</summary>
        public Action Dropped { get; set; }

        /// <summary>Vout module to rebuild the engine with before this request plays.</summary>
        public VoutChoice? FallbackVout { get; set; }

        /// <summary>Runs <see cref="Dropped"/>, if set.</summary>
        public void NotifyDropped()
        {
            var dropped = Dropped;
            if (dropped != null) dropped();
        }
    }
}
