using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace EventPlayerDesktop.App.Localization;

/// <summary>
/// The app's string tables (zh-CN, zh-TW, en; embedded JSON) and the current language. Bindings
/// made by <see cref="TrExtension"/> follow <see cref="Language"/>, so a language switch updates
/// every open view at once.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    private static readonly string[] Languages = ["zh-CN", "zh-TW", "en"];
    private readonly Dictionary<string, Dictionary<string, JsonElement>> _tables = new();
    private Dictionary<string, JsonElement> _current;

    public static LocalizationService Instance { get; } = new();

    private LocalizationService()
    {
        foreach (var language in Languages)
        {
            using var stream = typeof(LocalizationService).Assembly
                .GetManifestResourceStream($"EventPlayerDesktop.App.Localization.{language}.json")!;
            _tables[language] = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(stream)!;
        }
        _current = _tables["zh-CN"];
        Language = "zh-CN";
    }

    /// <summary>The language in use: "zh-CN", "zh-TW" or "en" ("System" is resolved).</summary>
    public string Language { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LanguageChanged;

    /// <summary>The text for a key in the current language; zh-CN, then the key itself, when missing.</summary>
    public string this[string key]
        => Lookup(key) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : key;

    /// <summary>The text for a key with {0}, {1}… filled in.</summary>
    public string Format(string key, params object?[] args)
        => string.Format(CultureInfo.CurrentCulture, this[key], args);

    /// <summary>A list-valued entry; empty when the key is missing.</summary>
    public string[] GetArray(string key)
        => Lookup(key) is { ValueKind: JsonValueKind.Array } value
            ? value.EnumerateArray().Select(item => item.GetString() ?? string.Empty).ToArray()
            : [];

    /// <summary>"zh-CN", "zh-TW", "en", or "System" for the OS display language.</summary>
    public void SetLanguage(string language)
    {
        var resolved = language == "System" ? FromCulture(CultureInfo.CurrentUICulture) : language;
        if (!_tables.TryGetValue(resolved, out var table))
            return;
        var changed = resolved != Language;
        _current = table;
        Language = resolved;
        if (!changed)
            return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private JsonElement? Lookup(string key)
        => _current.TryGetValue(key, out var value) || _tables["zh-CN"].TryGetValue(key, out value) ? value : null;

    private static string FromCulture(CultureInfo culture)
    {
        var name = culture.Name;
        if (!name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return "en";
        return name.Contains("TW", StringComparison.OrdinalIgnoreCase) || name.Contains("HK", StringComparison.OrdinalIgnoreCase)
            || name.Contains("MO", StringComparison.OrdinalIgnoreCase) || name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
            ? "zh-TW"
            : "zh-CN";
    }
}
