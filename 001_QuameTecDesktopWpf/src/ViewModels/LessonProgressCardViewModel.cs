/*
 * Backs a lesson progress card. Only Subject notifies, and its setter also announces
 * SubjectInitial because that value is computed from it.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class LessonProgressCardViewModel : BaseViewModel
{
    private string _subject;

    public string Subject
    {
        get => _subject;
        set
        {
            if (_subject == value) return;
            _subject = value;
            RaisePropertyChanged(nameof(Subject));
            RaisePropertyChanged(nameof(SubjectInitial));
        }
    }

    /// <summary>
    /// Trims the subject, then uppercases its first character, so "  maths" gives "M"; null or
    /// whitespace gives "?".
    /// </summary>
    public string SubjectInitial =>
        string.IsNullOrWhiteSpace(_subject) ? "?" : char.ToUpperInvariant(_subject.Trim()[0]).ToString();
    public string ProgressText { get; set; }
    public string CompletedText { get; set; }
    public double ProgressValue { get; set; }
    public string IconUrl { get; set; }
}
