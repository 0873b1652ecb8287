/*
 * Loads and saves an auto-play snapshot as indented JSON; a missing file or any read or parse
 * failure loads as null.
 */
using System.Text.Json;

namespace EventPlayerDesktop.Core.Playback;

public static class AutoPlayStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AutoPlaySavedState? Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<AutoPlaySavedState>(File.ReadAllText(path), Options);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string path, AutoPlaySavedState state)
    {
        var directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the file lands in the
        // current directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(state, Options));
    }
}
