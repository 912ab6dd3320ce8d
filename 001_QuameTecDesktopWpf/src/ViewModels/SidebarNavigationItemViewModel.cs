/*
 * Represents one sidebar entry tied to an AppSection value. The title and icon fields are plain,
 * and IsSelected notifies only when it changes.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

using QuameTec.Domain.Enums;

public sealed class SidebarNavigationItemViewModel : BaseViewModel
{
    private bool _isSelected;

    public string Title { get; set; }
    public string IconText { get; set; }
    public string? IconPath { get; set; }
    public AppSection Section { get; set; }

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
