using System.Text.Json;

namespace EventPlayerDesktop.Core.Library;

/// <summary>
/// Remembers the chosen music folder and iTunes XML file in library-paths.json beside the other
/// settings. A missing or unreadable file loads as two nulls.
/// </summary>
public static class LibraryPathStore
{
    public sealed record Paths(string? MusicFolder, string? ItunesXml);

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EventPlayerDesktop", "library-paths.json");

    public static Paths Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<Paths>(File.ReadAllText(FilePath)) is { } paths)
                return paths;
        }
        catch
        {
            // forgotten paths are not fatal
        }
        return new Paths(null, null);
    }

    public static void Save(Paths paths)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(paths));
    }
}
