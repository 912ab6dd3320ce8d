/*
 * Lists the four playback states, from playing to error, that the media code can hold.
 */
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using QuameTec.Desktop.Wpf.ViewModels;

namespace QuameTec.Desktop.Wpf.Media
{
    public enum VlcPlayerState
    {
        Playing,
        Paused,
        Stopped,
        Error
    }
}
