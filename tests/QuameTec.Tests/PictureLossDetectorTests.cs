using System;
using QuameTec.Infrastructure.Media;
using Xunit;

namespace QuameTec.Tests
{
    public class PictureLossDetectorTests
    {
        private static readonly DateTime Start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static PlaybackSample At(int second, int pictures, bool playing = true, bool buffering = false)
        {
            return new PlaybackSample { At = Start.AddSeconds(second), IsPlaying = playing, IsBuffering = buffering, TimeMs = second * 1000, VoutCount = 1, DisplayedPictures = pictures };
        }

        [Fact]
        public void PictureIsLostOnlyWhenPlaybackRunsWithoutNewPictures()
        {
            var detector = new PictureLossDetector();

            // Pictures advance: fine.
            for (int s = 0; s <= 3; s++) Assert.False(detector.Sample(At(s, s * 25)));
            // Buffering and paused stretches, however long, are not a lost picture.
            for (int s = 4; s <= 12; s++) Assert.False(detector.Sample(At(s, 75, buffering: true)));
            for (int s = 13; s <= 20; s++) Assert.False(detector.Sample(At(s, 75, playing: false)));
            // Playing with the picture count stuck: lost after 5 s, reported once.
            for (int s = 21; s <= 24; s++) Assert.False(detector.Sample(At(s, 75)));
            Assert.True(detector.Sample(At(25, 75)));
            Assert.False(detector.Sample(At(26, 75)));

            // A vout error since the last picture shortens the wait to 2 s.
            detector.Reset();
            Assert.False(detector.Sample(At(30, 100)));
            detector.NotifyVoutError(Start.AddSeconds(30.5));
            Assert.False(detector.Sample(At(31, 100)));
            Assert.True(detector.Sample(At(32, 100)));

            // An error followed by new pictures is forgotten.
            detector.Reset();
            Assert.False(detector.Sample(At(40, 100)));
            detector.NotifyVoutError(Start.AddSeconds(40.5));
            Assert.False(detector.Sample(At(41, 110)));
            Assert.False(detector.Sample(At(43, 110)));

            // Reset (a seek) starts the wait over.
            detector.Reset();
            Assert.False(detector.Sample(At(50, 110)));
            Assert.False(detector.Sample(At(54, 110)));
        }
    }
}
