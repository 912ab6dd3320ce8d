/*
 * Holds one row of a match question: a left item, its candidate right options and the chosen right
 * id, which stays null until one is picked and notifies on change.
 */
using System.Collections.ObjectModel;

namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class QuizMatchPairViewModel : BaseViewModel
{
    private string? _selectedRightOptionId;

    public string LeftOptionId { get; set; }
    public string LeftText { get; set; }
    public ObservableCollection<QuizAnswerOptionViewModel> RightOptions { get; set; }

    public string? SelectedRightOptionId
    {
        get => _selectedRightOptionId;
        set
        {
            if (_selectedRightOptionId == value) return;
            _selectedRightOptionId = value;
            RaisePropertyChanged(nameof(SelectedRightOptionId));
        }
    }
}
