/*
 * Backs a chapter card with display text, bookmark state and lock state. Each text and flag setter
 * returns early on an equal value and otherwise calls RaisePropertyChanged, so repeated
 * assignments cause no notification. The bookmark and lock setters also push dependent values:
 * IsBookmarked rewrites BookmarkLabel, and IsLocked announces CanBookmark.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class ChapterCardViewModel : BaseViewModel
{
    private string _topicsText;
    private string _exercisesText;
    private string _testsText;
    private bool _isBookmarked;
    private string _bookmarkLabel;
    private bool _isLocked;
    private string _accessBadgeText;
    private string _accessHint;

    public string ChapterId { get; set; }
    public string ChapterName { get; set; }

    public string TopicsText { get => _topicsText; set { if (_topicsText == value) return; _topicsText = value; RaisePropertyChanged(nameof(TopicsText)); } }
    public string ExercisesText { get => _exercisesText; set { if (_exercisesText == value) return; _exercisesText = value; RaisePropertyChanged(nameof(ExercisesText)); } }
    public string TestsText { get => _testsText; set { if (_testsText == value) return; _testsText = value; RaisePropertyChanged(nameof(TestsText)); } }

    public bool IsBookmarked
    {
        get => _isBookmarked;
        set
        {
            if (_isBookmarked == value) return;
            _isBookmarked = value;
            RaisePropertyChanged(nameof(IsBookmarked));
            // BookmarkLabel follows only changes of the flag. On a new card the flag starts false,
            // so assigning false leaves the label as it was; assigning true and then false gives
            // Bookmarked, then Bookmark.
            BookmarkLabel = value ? "Bookmarked" : "Bookmark";
        }
    }

    public string BookmarkLabel { get => _bookmarkLabel; set { if (_bookmarkLabel == value) return; _bookmarkLabel = value; RaisePropertyChanged(nameof(BookmarkLabel)); } }

    public bool IsLocked { get => _isLocked; set { if (_isLocked == value) return; _isLocked = value; RaisePropertyChanged(nameof(IsLocked)); RaisePropertyChanged(nameof(CanBookmark)); } }
    public string AccessBadgeText { get => _accessBadgeText; set { if (_accessBadgeText == value) return; _accessBadgeText = value; RaisePropertyChanged(nameof(AccessBadgeText)); } }
    public string AccessHint { get => _accessHint; set { if (_accessHint == value) return; _accessHint = value; RaisePropertyChanged(nameof(AccessHint)); } }

    /// <summary>
    /// This property is computed and has no setter, so the IsLocked setter is what raises its
    /// notification.
    /// </summary>
    public bool CanBookmark => !IsLocked;
}
