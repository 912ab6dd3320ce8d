/*
 * Plain data for one subscription plan offer; IsPopular is a plain flag, and nothing here
 * notifies.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class SubscriptionPlanViewModel
{
    public string PlanId { get; set; }
    public string PlanName { get; set; }
    public string PriceText { get; set; }
    public string DurationText { get; set; }
    public string Description { get; set; }
    public bool IsPopular { get; set; }
}
