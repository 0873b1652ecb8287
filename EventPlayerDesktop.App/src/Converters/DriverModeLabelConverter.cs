/*
 * Turns a driver-mode string into its text in the current language, for display only: bindings
 * share the static Instance, and ConvertBack always throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using EventPlayerDesktop.App.Localization;

namespace EventPlayerDesktop.App.Converters;

/// <summary>Shows a driver mode ("ASIO", "WASAPI Exclusive", "WASAPI Shared", "MME") in the current language.</summary>
public sealed class DriverModeLabelConverter : IValueConverter
{
    public static DriverModeLabelConverter Instance { get; } = new();

    /// <summary>
    /// Only the three listed strings are looked up; any other value, such as "ASIO", shows as its
    /// own ToString, and null stays null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        "WASAPI Exclusive" => LocalizationService.Instance["driver_mode_wasapi_exclusive"],
        "WASAPI Shared" => LocalizationService.Instance["driver_mode_wasapi_shared"],
        "MME" => LocalizationService.Instance["driver_mode_mme"],
        _ => value?.ToString(),
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
