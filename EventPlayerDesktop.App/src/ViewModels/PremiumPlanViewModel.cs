/*
 * Wraps a PayPlan for display, mapping its plan code to localized title and period text and
 * joining the amount with the period into a price line. Texts are rebuilt from LocalizationService
 * on each read, so RefreshTexts must run after a language change for bound views to update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Core.Network;

namespace EventPlayerDesktop.App.ViewModels;

public sealed class PremiumPlanViewModel : ObservableObject
{
    public PremiumPlanViewModel(PayPlan plan)
    {
        Plan = plan;
    }

    public PayPlan Plan { get; }

    /// <summary>
    /// Any code other than weekly, yearly or lifetime falls back to the monthly labels.
    /// </summary>
    public string Title => Plan.Plan switch
    {
        "weekly" => LocalizationService.Instance["plan_weekly"],
        "yearly" => LocalizationService.Instance["plan_yearly"],
        "lifetime" => LocalizationService.Instance["plan_lifetime"],
        _ => LocalizationService.Instance["plan_monthly"],
    };

    public string Period => Plan.Plan switch
    {
        "weekly" => LocalizationService.Instance["per_week"],
        "yearly" => LocalizationService.Instance["per_year"],
        "lifetime" => LocalizationService.Instance["one_time"],
        _ => LocalizationService.Instance["per_month"],
    };

    /// <summary>
    /// A blank amount shows a loading message; otherwise the amount "9.99" on a weekly plan yields
    /// "9.99", a space, then the per-week text.
    /// </summary>
    public string Price => string.IsNullOrWhiteSpace(Plan.AmountText)
        ? LocalizationService.Instance["loading_price"]
        : Plan.AmountText + " " + Period;

    /// <summary>
    /// "auto" may appear anywhere in Mode and in any letter case.
    /// </summary>
    public string ModeNote => Plan.Mode.Contains("auto", System.StringComparison.OrdinalIgnoreCase)
        ? LocalizationService.Instance["purchase_mode_auto_renew"]
        : LocalizationService.Instance["purchase_mode_one_time"];

    public bool IsRecommended => Plan.Plan == "yearly";

    public string PlanCode => Plan.Plan;

    /// <summary>
    /// IsRecommended and PlanCode are not raised because they don't depend on language.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Period));
        OnPropertyChanged(nameof(Price));
        OnPropertyChanged(nameof(ModeNote));
    }
}
