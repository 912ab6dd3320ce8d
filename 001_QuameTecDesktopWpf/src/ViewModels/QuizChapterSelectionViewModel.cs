/*
 * Represents one chapter offered for quiz selection. The id, names and topic count are plain
 * strings, while IsSelected, IsLocked and AccessHint each call RaisePropertyChanged only on a real
 * change.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class QuizChapterSelectionViewModel : BaseViewModel
{
    private bool _isSelected;
    private bool _isLocked;
    private string _accessHint;

    public string ChapterId { get; set; }
    public string ChapterName { get; set; }
    public string RawChapterName { get; set; }
    public string TopicCount { get; set; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            RaisePropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// Changing the lock state here notifies only IsLocked; unlike the chapter card, no derived
    /// property depends on it.
    /// </summary>
    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (_isLocked == value) return;
            _isLocked = value;
            RaisePropertyChanged(nameof(IsLocked));
        }
    }

    public string AccessHint
    {
        get => _accessHint;
        set
        {
            if (_accessHint == value) return;
            _accessHint = value;
            RaisePropertyChanged(nameof(AccessHint));
        }
    }
}
