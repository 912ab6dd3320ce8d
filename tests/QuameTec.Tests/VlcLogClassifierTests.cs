/*
 * Checks VlcLogClassifier's handling of log lines. It must pull the vout module name only from
 * vout display lines, tell harmless messages from vout errors by both module and text, and replace
 * the token in a play URL.
 */
using QuameTec.Infrastructure.Media;
using Xunit;

namespace QuameTec.Tests
{
    public class VlcLogClassifierTests
    {
        [Fact]
        public void ClassifiesLibVlcLogLines()
        {
            Assert.Equal("direct3d11", VlcLogClassifier.TryParseVoutModule("using vout display module \"direct3d11\""));
            // A decoder module line is not a vout line, so the parser returns null.
            Assert.Null(VlcLogClassifier.TryParseVoutModule("using video decoder module \"avcodec\""));

            Assert.True(VlcLogClassifier.IsBenignPlaybackNoise("direct3d11", "SetThumbNailClip failed: 0x800706f4"));
            Assert.True(VlcLogClassifier.IsBenignPlaybackNoise("main", "ES_OUT_SET_(GROUP_)PCR  is called too late (pts_delay increased to 1000 ms)"));
            // The same message from another module is not treated as noise, so the match depends
            // on the module name as well as the text.
            Assert.False(VlcLogClassifier.IsBenignPlaybackNoise("direct3d9", "SetThumbNailClip failed: 0x800706f4"));
            Assert.False(VlcLogClassifier.IsBenignPlaybackNoise("direct3d11", "Could not Create the D3D11 device."));

            Assert.True(VlcLogClassifier.IsVoutError("direct3d9", "Failed to lock surface"));
            Assert.True(VlcLogClassifier.IsVoutError("main", "video output creation failed"));
            // A connection failure from the http module is not a vout error.
            Assert.False(VlcLogClassifier.IsVoutError("http", "cannot connect to 127.0.0.1:5000"));

            // The 32 hex characters after "/play/" become "[token]", and the rest of the line is
            // kept as it was.
            string line = VlcLogClassifier.RedactPlaybackToken("http://127.0.0.1:5000/play/0123456789abcdef0123456789abcdef: 404");
            Assert.Equal("http://127.0.0.1:5000/play/[token]: 404", line);
        }
    }
}
