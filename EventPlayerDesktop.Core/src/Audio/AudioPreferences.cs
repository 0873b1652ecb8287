using System.Text.Json;

namespace EventPlayerDesktop.Core.Audio;

/// <summary>
/// The output the user chose in Settings. Backend is "ASIO", "WASAPI_SHARED", "WASAPI_EXCLUSIVE"
/// or "MME"; only the device field of that backend is set. Routes map slots to devices/channels.
/// </summary>
public sealed record AudioPreferences(
    string Backend,
    string? AsioDriver,
    string? WasapiDeviceId,
    int SampleRate,
    int BufferMilliseconds,
    string? MmeDevice = null,
    IReadOnlyList<AudioSlotRoute>? Routes = null,
    int AsioBufferSamples = 256);

/// <summary>
/// Reads/writes audio-preferences.json. A missing or unreadable file loads as the defaults (ASIO,
/// first driver, 48000 Hz, 100 ms), never null.
/// </summary>
public static class AudioPreferencesStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AudioPreferences Default { get; } = new("ASIO", null, null, 48000, 100);

    public static AudioPreferences Load(string path)
    {
        try
        {
            if (File.Exists(path)
                && JsonSerializer.Deserialize<AudioPreferences>(File.ReadAllText(path), Options) is { Backend: not null } prefs)
                return prefs;
        }
        catch
        {
            // fall through to the defaults
        }
        return Default;
    }

    public static void Save(string path, AudioPreferences preferences)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, JsonSerializer.Serialize(preferences, Options));
    }
}
