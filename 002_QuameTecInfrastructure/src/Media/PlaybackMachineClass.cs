/*
 * Declares three named categories, Normal, Weak and Compatibility, for classifying a playback
 * machine.
 */
namespace QuameTec.Infrastructure.Media
{
    public enum PlaybackMachineClass
    {
        Normal,
        Weak,
        Compatibility
    }
}
