/*
 * Describes one chapter test in a list. The descriptive fields are plain properties, and
 * IsSelected is the only member that notifies, skipping the call when the value repeats.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class ChapterTestListItemViewModel : BaseViewModel
{
    private bool _isSelected;

    public string TestId { get; set; }
    public string TestName { get; set; }
    public string DurationText { get; set; }
    public string QuestionsText { get; set; }
    public string AttemptsText { get; set; }
    public string Description { get; set; }
    public string Instruction { get; set; }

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
