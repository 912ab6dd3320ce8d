/*
 * Holds two help-screen item types: a plain entry with a title, an emoji and an optional command,
 * and an FAQ entry whose IsExpanded notifies on change.
 */
using System.Windows.Input;

namespace QuameTec.Desktop.Wpf.ViewModels;

public class HelpItemViewModel
{
    public string Title { get; set; }
    public string IconEmoji { get; set; }
    public ICommand? Command { get; set; }
}

public class FaqViewModel : BaseViewModel
{
    private bool _isExpanded;
    public string Question { get; set; }
    public string Answer { get; set; }
    public bool IsExpanded { get => _isExpanded; set { if (_isExpanded == value) return; _isExpanded = value; RaisePropertyChanged(nameof(IsExpanded)); } }
}
