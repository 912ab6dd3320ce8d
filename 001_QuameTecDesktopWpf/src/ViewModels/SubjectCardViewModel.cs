/*
 * Plain data for one subject card, with the lesson count already formatted as text.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class SubjectCardViewModel
{
    public string SubjectId { get; set; }
    public string SubjectName { get; set; }
    public string IconUrl { get; set; }
    public string LessonCountText { get; set; }
}
