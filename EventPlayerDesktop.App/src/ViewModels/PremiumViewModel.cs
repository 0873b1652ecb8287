/*
 * Drives a premium page that holds a fixed three-row comparison of free, logged-in and premium
 * features, built from localized strings, plus a list of plans fetched from the API.
 * LoadPlansAsync replaces the plan list with the server's plans, skipping any whose mode mentions
 * "unavailable", and sets a status text. A language change rebuilds the rows and has each plan
 * refresh its own texts. Buying runs the injected login action, then the website action.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Core.Network;

namespace EventPlayerDesktop.App.ViewModels;

public partial class PremiumViewModel : ObservableObject
{
    private readonly ApiClient _api;
    private readonly Action _openLogin;
    private readonly Action _openWebsite;

    [ObservableProperty]
    private bool showLockedNotice;

    public ObservableCollection<PremiumPlanViewModel> Plans { get; } = [];
    public ObservableCollection<PremiumFeatureRow> Rows { get; } = [];

    [ObservableProperty]
    private string plansStatus = string.Empty;

    [ObservableProperty]
    private bool isLoading;

    public PremiumViewModel(ApiClient api, Action openLogin, Action openWebsite)
    {
        _api = api;
        _openLogin = openLogin;
        _openWebsite = openWebsite;
        LocalizationService.Instance.LanguageChanged += (_, _) => RefreshTexts();
        BuildRows();
    }

    public async Task LoadPlansAsync()
    {
        // Overlapping calls return at once; the finally block clears the flag even when the
        // request throws.
        if (IsLoading)
            return;

        IsLoading = true;
        try
        {
            var result = await _api.GetPlansAsync();
            // If GetPlansAsync throws, this clear never runs and the earlier plans stay listed.
            Plans.Clear();
            foreach (var plan in result.Plans)
            {
                // A plan the server has kept off sale (or that never existed)
                // reports unavailable — a dead button helps nobody.
                if (plan.Mode.Contains("unavailable", StringComparison.OrdinalIgnoreCase))
                    continue;
                Plans.Add(new PremiumPlanViewModel(plan));
            }
            // Ok with no plans left shows the unavailable hint, Ok with plans shows nothing, and a
            // failed result shows the server message.
            PlansStatus = result.Ok
                ? (Plans.Count == 0
                    ? LocalizationService.Instance["purchase_unavailable_hint"]
                    : string.Empty)
                : result.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Buy(PremiumPlanViewModel? plan)
    {
        // The plan only gates the call; it is never passed on.
        if (plan is null) return;
        // The payment lives on the account site: route through login first.
        _openLogin();
        _openWebsite();
    }

    private void BuildRows()
    {
        var lang = LocalizationService.Instance;
        // Clearing first makes a rebuild after a language change replace the rows rather than
        // append to them.
        Rows.Clear();
        Rows.Add(new PremiumFeatureRow(lang["usage_free"],
            string.Join(" / ", lang.GetArray("free_features_list")), false));
        Rows.Add(new PremiumFeatureRow(lang["usage_login"],
            string.Join(" / ", lang.GetArray("login_features_list")), false));
        Rows.Add(new PremiumFeatureRow(lang["usage_premium"],
            string.Join(" / ", lang.GetArray("premium_features_list")), true));
    }

    private void RefreshTexts()
    {
        BuildRows();
        foreach (var plan in Plans)
            plan.RefreshTexts();
    }
}
