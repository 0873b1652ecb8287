/*
 * Persists pad banks as indented JSON; Load reads a whole file and Save overwrites it.
 */
using System.Text.Json;

namespace EventPlayerDesktop.Core.Library;

public sealed record PadConfig(string Label, string Color, string FilePath, double Volume);

/// <summary>
/// Bank Volume defaults to 1 when a constructor call omits it.
/// </summary>
public sealed record PadBankConfig(string Name, IReadOnlyList<PadConfig> Pads, double Volume = 1);

public sealed record PadsConfig(IReadOnlyList<PadBankConfig> Banks);

public static class PadConfigStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented        = true,
    };

    public static PadsConfig? Load(string path)
    {
        // A missing file and any read or parse failure both return null.
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<PadsConfig>(File.ReadAllText(path), Options);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string path, PadsConfig config)
    {
        // A bare file name has no directory part, so no directory is created.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllText(path, JsonSerializer.Serialize(config, Options));
    }
}
