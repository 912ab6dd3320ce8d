/*
 * Plain data for a relearn subject card. SubjectInitial is recomputed on each read from
 * SubjectName, trimmed and uppercased, or is "?" when the name is blank.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class RelearnSubjectCardViewModel
{
    public string SubjectId { get; set; }
    public string SubjectName { get; set; }
    public string SubjectInitial =>
        string.IsNullOrWhiteSpace(SubjectName) ? "?" : char.ToUpperInvariant(SubjectName.Trim()[0]).ToString();
    public string ChaptersAttemptedText { get; set; }
    public string MistakesText { get; set; }
}
