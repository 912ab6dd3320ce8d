/*
 * Represents one test question with up to four options. Setting SelectedOption also announces
 * IsAnswered, which is computed from the same field.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class TestQuestionItemViewModel : BaseViewModel
{
    private bool _isAnswered;
    private string? _selectedOption;

    public string ResponseId { get; set; }
    public string QuestionId { get; set; }
    public string QuestionText { get; set; }
    public int QuestionNumber { get; set; }
    public string OptionA { get; set; }
    public string OptionB { get; set; }
    public string OptionC { get; set; }
    public string OptionD { get; set; }
    public string CorrectOption { get; set; }
    /// <summary>
    /// Options C and D count as absent when blank or exactly "0", so a value of "0" hides the
    /// option just as an empty one does.
    /// </summary>
    public bool HasOptionC => !string.IsNullOrWhiteSpace(OptionC) && OptionC != "0";
    public bool HasOptionD => !string.IsNullOrWhiteSpace(OptionD) && OptionD != "0";

    public string? SelectedOption
    {
        get => _selectedOption;
        set
        {
            if (_selectedOption == value) return;
            _selectedOption = value;
            RaisePropertyChanged(nameof(SelectedOption));
            RaisePropertyChanged(nameof(IsAnswered));
        }
    }

    /// <summary>
    /// "B" gives true; null, empty or whitespace gives false.
    /// </summary>
    public bool IsAnswered => !string.IsNullOrWhiteSpace(_selectedOption);
}
