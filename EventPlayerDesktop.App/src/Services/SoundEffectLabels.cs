using System.Text.Json;
using Avalonia.Threading;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Core.Network;

namespace EventPlayerDesktop.App.Services;

/// <summary>
/// The official sound-effect names from the backend's /api/sfx/labels, keyed by file name, cached
/// in sfx-labels.json with their revision so later syncs ask only for what changed.
/// </summary>
public static class SoundEffectLabels
{
    private sealed record Cache(string? Revision, List<SfxLabelItem> Items);

    private static readonly object Gate = new();
    private static Dictionary<string, SfxLabelItem> _byFile = new(StringComparer.OrdinalIgnoreCase);
    private static string? _revision;

    /// <summary>Raised on the UI thread after labels change.</summary>
    public static event Action? Changed;

    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EventPlayerDesktop", "sfx-labels.json");

    /// <summary>Loads the cache, then merges the labels changed since its revision. Failures keep what is cached.</summary>
    public static async Task InitializeAsync(ApiClient api)
    {
        try
        {
            if (File.Exists(CachePath) && JsonSerializer.Deserialize<Cache>(await File.ReadAllTextAsync(CachePath)) is { } cache)
                Merge(cache.Revision, cache.Items);
        }
        catch
        {
            // a corrupt cache is refetched in full
        }
        var result = await api.GetSfxLabelsAsync(_revision);
        if (!result.Ok)
            return;
        Merge(result.Revision ?? _revision, result.Items);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            lock (Gate)
                File.WriteAllText(CachePath, JsonSerializer.Serialize(new Cache(_revision, _byFile.Values.ToList())));
        }
        catch
        {
            // labels still apply for this session
        }
    }

    private static void Merge(string? revision, IEnumerable<SfxLabelItem> items)
    {
        lock (Gate)
        {
            var merged = new Dictionary<string, SfxLabelItem>(_byFile, StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
                merged[item.FileName ?? item.FileKey] = item;
            _byFile = merged;
            _revision = revision;
        }
        Dispatcher.UIThread.Post(() => Changed?.Invoke());
    }

    private static SfxLabelItem? Find(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;
        lock (Gate)
            return _byFile.GetValueOrDefault(Path.GetFileName(filePath));
    }

    /// <summary>The file's official name in the current language, or null when it has none.</summary>
    public static string? LocalizedName(string? filePath)
    {
        if (Find(filePath) is not { } item)
            return null;
        var name = LocalizationService.Instance.Language switch
        {
            "zh-TW" => item.NameZhTw,
            "en" => item.NameEn,
            _ => item.NameZhCn,
        };
        return string.IsNullOrWhiteSpace(name) ? item.NameZhCn : name;
    }

    /// <summary>True when label is one of the file's official names in any language.</summary>
    public static bool IsOfficialLabelFor(string? filePath, string label)
        => Find(filePath) is { } item && (label == item.NameZhCn || label == item.NameZhTw || label == item.NameEn);
}
