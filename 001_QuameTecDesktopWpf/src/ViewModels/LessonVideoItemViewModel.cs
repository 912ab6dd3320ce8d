/*
 * Represents one lesson video in a list, with two notifying flags: IsSelected and IsCompleted.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class LessonVideoItemViewModel : BaseViewModel
{
    private bool _isSelected;
    private bool _isCompleted;

    public string TopicId { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public string VideoUrl { get; set; }
    public string LastPositionText { get; set; }

    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            if (_isCompleted == value)
            {
                return;
            }

            _isCompleted = value;
            RaisePropertyChanged(nameof(IsCompleted));
            // CompletionText is computed from IsCompleted and has no setter, so this call is what
            // tells bindings that its text changed.
            RaisePropertyChanged(nameof(CompletionText));
        }
    }

    /// <summary>
    /// false gives "In Progress" and true gives "Completed"; there is no third state.
    /// </summary>
    public string CompletionText => IsCompleted ? "Completed" : "In Progress";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            RaisePropertyChanged(nameof(IsSelected));
        }
    }
}
