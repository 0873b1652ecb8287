using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace EventPlayerDesktop.App.Localization;

/// <summary>
/// <c>{loc:Tr key}</c> or <c>{loc:Tr Key=key}</c>: a one-way binding on the current language that
/// yields the key's text, so it follows language switches.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key) => Key = key;

    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var key = Key;
        return new Binding(nameof(LocalizationService.Language))
        {
            Source = LocalizationService.Instance,
            Mode = BindingMode.OneWay,
            Converter = new FuncValueConverter<string, string>(_ => LocalizationService.Instance[key]),
        };
    }
}
