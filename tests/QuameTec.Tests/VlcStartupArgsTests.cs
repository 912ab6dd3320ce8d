/*
 * Checks that VlcStartupArgs.Build returns exact argument arrays for two profiles. The Weak
 * profile with the default vout and no logo only adds loop-filter skipping. Compatibility with
 * Direct3D9 and a logo adds the logo source and file, turns off hardware decoding and forces that
 * vout.
 */
using QuameTec.Infrastructure.Media;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>The video engine's start-up arguments, as VlcPlayerHost.CreateEngine asks for them per hardware profile and vout.</summary>
    public class VlcStartupArgsTests
    {
        [Fact]
        public void StartupArgumentsFollowTheHardwareProfileVoutAndLogo()
        {
            // Assert.Equal compares the arrays element by element, so the order of the arguments
            // is part of the expectation.
            Assert.Equal(new[] { "--no-video-title-show", "--sub-source=marq", "--avcodec-skiploopfilter=4" },
                VlcStartupArgs.Build(PlaybackMachineClass.Weak, VoutChoice.Default, null));
            Assert.Equal(new[] { "--no-video-title-show", "--sub-source=marq:logo", "--logo-file=logo.png", "--avcodec-hw=none", "--vout=direct3d9" },
                VlcStartupArgs.Build(PlaybackMachineClass.Compatibility, VoutChoice.Direct3D9, "logo.png"));
        }
    }
}
