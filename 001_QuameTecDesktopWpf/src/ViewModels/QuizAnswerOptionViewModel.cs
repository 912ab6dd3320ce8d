/*
 * Represents one answer choice. IsSelected, IsCorrectHighlighted and IsWrongHighlighted are
 * independent, and each notifies only when it changes. No setter clears the other flags or the
 * sibling options, so code that selects an option must deselect the rest, because
 * QuizQuestionViewModel.GetAnswer returns the first selected option.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class QuizAnswerOptionViewModel : BaseViewModel
{
    private bool _isSelected;
    private bool _isCorrectHighlighted;
    private bool _isWrongHighlighted;

    public string OptionId { get; set; }
    public string OptionText { get; set; }

    public bool IsSelected { get => _isSelected; set { if (_isSelected == value) return; _isSelected = value; RaisePropertyChanged(nameof(IsSelected)); } }
    public bool IsCorrectHighlighted { get => _isCorrectHighlighted; set { if (_isCorrectHighlighted == value) return; _isCorrectHighlighted = value; RaisePropertyChanged(nameof(IsCorrectHighlighted)); } }
    public bool IsWrongHighlighted { get => _isWrongHighlighted; set { if (_isWrongHighlighted == value) return; _isWrongHighlighted = value; RaisePropertyChanged(nameof(IsWrongHighlighted)); } }
}
