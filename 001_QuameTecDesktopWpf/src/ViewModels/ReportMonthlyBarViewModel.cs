/*
 * Plain data for one monthly bar in a report chart.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class ReportMonthlyBarViewModel
{
    public string MonthLabel { get; set; }
    public double Average { get; set; }
    public bool IsCurrentMonth { get; set; }
}
