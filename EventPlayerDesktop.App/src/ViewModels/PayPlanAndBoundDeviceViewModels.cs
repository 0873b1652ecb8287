/*
 * Wraps pay plans and bound devices returned by the network layer as display-ready text, using
 * localized strings and fallbacks for missing fields.
 */
using System;
using System.Globalization;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Core.Network;

namespace EventPlayerDesktop.App.ViewModels;

public sealed class PayPlanViewModel
{
    public PayPlanViewModel(PayPlan plan)
    {
        Plan = plan;
    }

    public PayPlan Plan { get; }
    /// <summary>
    /// Known plan codes map to localized titles; any other code is shown as it is.
    /// </summary>
    public string Title => Plan.Plan switch { "weekly" => LocalizationService.Instance["plan_weekly"], "monthly" => LocalizationService.Instance["plan_monthly"], "yearly" => LocalizationService.Instance["plan_yearly"], "lifetime" => LocalizationService.Instance["plan_lifetime"], _ => Plan.Plan };
    public string PriceText => string.IsNullOrWhiteSpace(Plan.AmountText) ? "—" : $"¥{Plan.AmountText}";
    public string Note => Plan.Mode == "app" ? LocalizationService.Instance["purchase_mode_one_time"] : LocalizationService.Instance["purchase_mode_auto_renew"];
    public bool IsAvailable => string.IsNullOrWhiteSpace(Plan.UnavailableReason);
}

public sealed class BoundDeviceViewModel
{
    public BoundDeviceViewModel(BoundDevice device, bool isThisDevice = false)
    {
        Device = device;
        IsThisDevice = isThisDevice;
    }

    public bool IsThisDevice { get; }
    public BoundDevice Device { get; }
    /// <summary>
    /// Name falls back to the device id, then to a localized unknown label.
    /// </summary>
    public string Name => Device.DeviceName ?? Device.DeviceId ?? LocalizationService.Instance["device_unknown_name"];
    public string BoundText => string.IsNullOrWhiteSpace(Device.BoundAt) ? "" : LocalizationService.Instance.Format("device_bound_at", Device.BoundAt);
    public string ShortDeviceId
    {
        get
        {
            var value = (Device.DeviceId ?? string.Empty).Trim();
            if (value.Length == 0)
                return "-";
            var upper = value.ToUpperInvariant();
            // Ids of up to 8 characters are shown whole in upper case; longer ones keep the first
            // and last four, so "abcdef123456" becomes "ABCD-3456".
            return upper.Length <= 8 ? upper : $"{upper[..4]}-{upper[^4..]}";
        }
    }
    public string BoundDateText => FormatDateOnly(Device.BoundAt);

    private static string FormatDateOnly(string? value)
    {
        // A null or unparsable date shows a dash; parsing uses the invariant culture and treats
        // the value as local time.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
            return "—";
        return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
