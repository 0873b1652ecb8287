using System.Text.Json;
using EventPlayerDesktop.Core.SoundEffects;

namespace EventPlayerDesktop.App.Services;

/// <summary>
/// The app side of the sound-effect pack: where it installs (default Music/EventPlayer Sound
/// Effects), whether the first-run prompt was answered (both in sfx-pack.json), and running
/// <see cref="SoundEffectPackInstaller"/> with a work folder for the resumable download.
/// </summary>
public sealed class SoundEffectPackService
{
    private sealed record Settings(string? TargetDir, bool FirstRunPrompted);

    private static string AppData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EventPlayerDesktop");

    private static string SettingsPath => Path.Combine(AppData, "sfx-pack.json");

    private static string WorkDir => Path.Combine(AppData, "sfx-pack-work");

    private Settings _settings;

    public SoundEffectPackService()
    {
        try
        {
            _settings = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new Settings(null, false)
                : new Settings(null, false);
        }
        catch
        {
            _settings = new Settings(null, false);
        }
    }

    public string TargetDir => _settings.TargetDir ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) is { Length: > 0 } music
            ? music
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "EventPlayer Sound Effects");

    public bool FirstRunPrompted => _settings.FirstRunPrompted;

    public void SetTargetDir(string path) => Save(_settings with { TargetDir = path });

    public void MarkFirstRunPrompted() => Save(_settings with { FirstRunPrompted = true });

    /// <summary>Returns the number of files copied and skipped.</summary>
    public async Task<(int Installed, int Skipped)> InstallAsync(
        IProgress<SoundEffectPackState>? progress, Func<int, Task<bool>> resolveOverwrite, CancellationToken cancellationToken)
    {
        var (copied, skipped) = await new SoundEffectPackInstaller(resolveOverwrite)
            .InstallAsync(TargetDir, WorkDir, progress, cancellationToken).ConfigureAwait(false);
        return (copied, skipped);
    }

    /// <summary>A cancelled install drops its partial download and staging folder.</summary>
    public void CancelAndCleanup()
    {
        try
        {
            if (Directory.Exists(WorkDir))
                Directory.Delete(WorkDir, true);
        }
        catch
        {
            // nothing left that matters
        }
    }

    private void Save(Settings settings)
    {
        _settings = settings;
        try
        {
            Directory.CreateDirectory(AppData);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch
        {
            // kept for this session
        }
    }
}
