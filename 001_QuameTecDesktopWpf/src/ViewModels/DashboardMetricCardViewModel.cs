/*
 * Plain data for a dashboard metric card; IconPath is optional and nothing notifies.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class DashboardMetricCardViewModel
{
    public string Accent { get; set; }
    public string Value { get; set; }
    public string Label { get; set; }
    public string? IconPath { get; set; }
}
