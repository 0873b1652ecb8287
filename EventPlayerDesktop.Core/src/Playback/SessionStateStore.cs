using System.Text.Json;

namespace EventPlayerDesktop.Core.Playback;

/// <summary>
/// PositionSeconds defaults to 0, so files saved without it resume decks from the start.
/// </summary>
public sealed record DeckSessionState(
    string FilePath,
    double Volume,
    double ToneLow,
    double ToneHigh,
    double PositionSeconds = 0);

/// <summary>
/// Persisted snapshot of a selected library node, identified by name, icon key and optional playlist id.
/// </summary>
public sealed record LibraryNodeSessionState(string Name, string IconKey, long? PlaylistId, bool IsRoot = false);

/// <summary>
/// SelectedNodePath can still be null after loading a file that lacks it, despite the non-nullable
/// type; check it before use.
/// </summary>
public sealed record AppSessionState(
    string DeskMode,
    double MasterVolume,
    double Balance,
    IReadOnlyList<DeckSessionState> Decks,
    DateTime SavedAt,
    IReadOnlyList<LibraryNodeSessionState> SelectedNodePath = null!);

/// <summary>
/// Reads/writes the last-session snapshot.
/// A file that's missing or fails to parse loads as null — this is best-effort, never fatal.
/// </summary>
public static class SessionStateStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppSessionState? Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // A null JSON literal also yields null, the same as a missing file.
            return JsonSerializer.Deserialize<AppSessionState>(File.ReadAllText(path), Options);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string path, AppSessionState state)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Creates any missing parent folders; it does nothing if they already exist.
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(state, Options));
    }
}
