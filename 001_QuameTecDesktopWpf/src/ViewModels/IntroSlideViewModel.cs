/*
 * Plain data for one intro slide, holding its texts, image, icon and accent color without
 * notification.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class IntroSlideViewModel
{
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public string Description { get; set; }
    public string ImageUrl { get; set; }
    public string Icon { get; set; }
    public string AccentColor { get; set; }
}
