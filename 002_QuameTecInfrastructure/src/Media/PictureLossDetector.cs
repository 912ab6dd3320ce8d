using System;

namespace QuameTec.Infrastructure.Media
{
    /// <summary>
    /// Decides from periodic <see cref="PlaybackSample"/>s whether running playback has lost its
    /// picture: it is playing and not buffering, yet no new picture has been displayed for
    /// <see cref="NoPictureTimeout"/>, or for the shorter <see cref="NoPictureAfterVoutErrorTimeout"/>
    /// when a vout error was logged since the last picture. A paused or buffering sample starts the
    /// wait over. Not thread-safe: the player calls it under its own lock.
    /// </summary>
    public sealed class PictureLossDetector
    {
        private static readonly TimeSpan NoPictureTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan NoPictureAfterVoutErrorTimeout = TimeSpan.FromSeconds(2);

        private bool _hasBaseline;
        private int _lastPictures;
        private DateTime _lastPictureAt;
        private DateTime? _voutErrorAt;

        /// <summary>Only records the error; the next samples decide.</summary>
        public void NotifyVoutError(DateTime at)
        {
            _voutErrorAt = at;
        }

        /// <summary>Forgets everything seen so far (seek, pause, stop, new media).</summary>
        public void Reset()
        {
            _hasBaseline = false;
            _voutErrorAt = null;
        }

        /// <summary>True when this sample shows the picture lost; reported once, then the wait starts over.</summary>
        public bool Sample(PlaybackSample sample)
        {
            if (!sample.IsPlaying || sample.IsBuffering || !_hasBaseline || sample.DisplayedPictures != _lastPictures)
            {
                _hasBaseline = true;
                _lastPictures = sample.DisplayedPictures;
                _lastPictureAt = sample.At;
                return false;
            }

            bool voutErrorSincePicture = _voutErrorAt.HasValue && _voutErrorAt.Value >= _lastPictureAt;
            TimeSpan timeout = voutErrorSincePicture ? NoPictureAfterVoutErrorTimeout : NoPictureTimeout;
            if (sample.At - _lastPictureAt < timeout) return false;

            _lastPictureAt = sample.At;
            _voutErrorAt = null;
            return true;
        }
    }
}
