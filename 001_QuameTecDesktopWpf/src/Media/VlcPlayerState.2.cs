namespace QuameTec.Desktop.Wpf.Media;

/// <summary>
/// Simple VLC player state enum.
/// </summary>
public enum VlcPlayerState
{
    /// <summary>
    /// Playback states reported by the VLC-based player.
    /// </summary>
    Playing,
    Paused,
    Stopped,
    Error
}
