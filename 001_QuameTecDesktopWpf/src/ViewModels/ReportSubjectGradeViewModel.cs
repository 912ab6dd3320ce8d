/*
 * Plain data for one subject's grade in a report, with badge text and color.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class ReportSubjectGradeViewModel
{
    public string SubjectName { get; set; }
    public string IconUrl { get; set; }
    public string GradeBadge { get; set; }
    public string GradeColor { get; set; }
}
