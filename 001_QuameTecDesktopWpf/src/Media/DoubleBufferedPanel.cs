using System.Windows.Forms;

namespace QuameTec.Desktop.Wpf.Media;

/// <summary>
/// A WinForms <see cref="Panel"/> with user painting and double buffering enabled.
/// </summary>
public class DoubleBufferedPanel : Panel
{
    public DoubleBufferedPanel()
    {
        // Painting only in WM_PAINT into an off-screen buffer avoids the separate background
        // erase, so frames drawn onto this surface do not flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        UpdateStyles();
    }
}
