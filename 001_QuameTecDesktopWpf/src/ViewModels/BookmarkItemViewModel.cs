/*
 * Holds one bookmarked topic for display; the identifying and name fields are plain properties,
 * while IsRemoving calls RaisePropertyChanged only when its value actually changes.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class BookmarkItemViewModel : BaseViewModel
{
    private bool _isRemoving;

    public string ChapterId { get; set; }
    public string ChapterName { get; set; }
    public string SubjectName { get; set; }
    public string TopicId { get; set; }
    public string TopicName { get; set; }

    public bool IsRemoving
    {
        get => _isRemoving;
        set
        {
            if (_isRemoving == value) return;
            _isRemoving = value;
            RaisePropertyChanged(nameof(IsRemoving));
        }
    }
}
