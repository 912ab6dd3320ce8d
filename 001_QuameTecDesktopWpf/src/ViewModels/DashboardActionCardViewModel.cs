/*
 * Plain data for a dashboard action card, with an optional IconPath and no change notification.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class DashboardActionCardViewModel
{
    public string Accent { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public string? IconPath { get; set; }
}
