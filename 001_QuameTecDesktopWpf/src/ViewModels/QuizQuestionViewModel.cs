/*
 * Represents one quiz question and turns its current selections into an answer string.
 * QuestionType picks the mode through exact, case-sensitive comparisons with "mcq", "true_false"
 * and "match". The choice modes read Options, while match mode reads MatchPairs.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class QuizQuestionViewModel : BaseViewModel
{
    private bool _isAnswerChecked;
    private bool _isCurrent;

    public string QuestionId { get; set; }
    public string QuestionText { get; set; }
    public string QuestionType { get; set; }
    public int QuestionNumber { get; set; }
    public ObservableCollection<QuizAnswerOptionViewModel> Options { get; set; }
    public ObservableCollection<QuizMatchPairViewModel> MatchPairs { get; set; }
    public string CorrectAnswerId { get; set; }
    public bool IsAnswerChecked { get => _isAnswerChecked; set { if (_isAnswerChecked == value) return; _isAnswerChecked = value; RaisePropertyChanged(nameof(IsAnswerChecked)); } }
    public bool IsCurrent { get => _isCurrent; set { if (_isCurrent == value) return; _isCurrent = value; RaisePropertyChanged(nameof(IsCurrent)); } }

    public bool IsMcq => QuestionType == "mcq";
    public bool IsTrueFalse => QuestionType == "true_false";
    public bool IsMatch => QuestionType == "match";

    /// <summary>
    /// Returns null when nothing is answered, when the relevant collection is null, or when
    /// QuestionType matches no known mode.
    /// </summary>
    public string? GetAnswer()
    {
        if (IsMcq || IsTrueFalse)
        {
            if (Options == null) return null;
            // Returns the id of the first selected option, so if several are flagged, only the
            // earliest in list order counts.
            foreach (var opt in Options)
                if (opt.IsSelected)
                    return opt.OptionId;
            return null;
        }

        if (IsMatch)
        {
            if (MatchPairs == null) return null;
            var parts = new List<string>();
            // Skips blank picks and joins the rest in pair order: L1 to R2, L2 unset and L3 to R1
            // give "L1=R2,L3=R1".
            foreach (var pair in MatchPairs)
            {
                if (!string.IsNullOrWhiteSpace(pair.SelectedRightOptionId))
                    parts.Add($"{pair.LeftOptionId}={pair.SelectedRightOptionId}");
            }
            return parts.Count > 0 ? string.Join(",", parts) : null;
        }

        return null;
    }
}
