using System.Collections.Generic;
using Avalonia.Media;
using EventPlayerDesktop.App.Theme;

namespace EventPlayerDesktop.App.Controls;

/// <summary>One LED meter look: lit colours for the low, mid and top zones, and the unlit colour per theme.</summary>
public sealed record LedStyleOption(int Id, string Name, Color Low, Color Mid, Color High, Color OffDark, Color OffLight)
{
    public Color Off => AppTheme.IsLight ? OffLight : OffDark;
    public bool IsSelected => LedStyleService.Current.Id == Id;
}

/// <summary>
/// The LED meter styles, the chosen one (led-style.txt), and a Changed event every meter and style
/// preview listens to. Clicking a meter cycles the style; Settings picks one.
/// </summary>
public static class LedStyleService
{
    public static IReadOnlyList<LedStyleOption> Options { get; } =
    [
        new(0, "Classic", Color.Parse("#3FD26B"), Color.Parse("#F2C94C"), Color.Parse("#EB5757"), Color.Parse("#1E2A22"), Color.Parse("#D5DDD7")),
        new(1, "Ice", Color.Parse("#56CCF2"), Color.Parse("#2F80ED"), Color.Parse("#BB6BD9"), Color.Parse("#1B2430"), Color.Parse("#D3DCE6")),
        new(2, "Amber", Color.Parse("#F2994A"), Color.Parse("#F2C94C"), Color.Parse("#EB5757"), Color.Parse("#2D2418"), Color.Parse("#E6DCCD")),
        new(3, "Mono", Color.Parse("#E0E0E0"), Color.Parse("#BDBDBD"), Color.Parse("#FFFFFF"), Color.Parse("#262626"), Color.Parse("#D0D0D0")),
        new(4, "Accent", Color.Parse("#A8C7FA"), Color.Parse("#7FA7E8"), Color.Parse("#FFB4AB"), Color.Parse("#1C2230"), Color.Parse("#D6DEEC")),
    ];

    public static LedStyleOption Current { get; private set; } = Options[0];

    public static event EventHandler? Changed;

    private static string PreferencePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EventPlayerDesktop", "led-style.txt");

    /// <summary>Reads the saved style; a missing or unknown id keeps the first style.</summary>
    public static void Load()
    {
        try
        {
            if (File.Exists(PreferencePath) && int.TryParse(File.ReadAllText(PreferencePath).Trim(), out var id))
                Current = Options.FirstOrDefault(o => o.Id == id) ?? Options[0];
        }
        catch
        {
            // keep the default style
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void Select(int id)
    {
        if (Options.FirstOrDefault(o => o.Id == id) is not { } option)
            return;
        Current = option;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            File.WriteAllText(PreferencePath, id.ToString());
        }
        catch
        {
            // the style still changes for this session
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void Cycle() => Select(Options[(Options.ToList().IndexOf(Current) + 1) % Options.Count].Id);

    /// <summary>The unlit colour depends on the theme, so meters redraw after a theme switch.</summary>
    public static void NotifyThemeChanged() => Changed?.Invoke(null, EventArgs.Empty);
}

/// <summary>
/// Delays what the LED meters show by DelayMs (led-sync.txt), so they line up with audio that
/// leaves the device later than it is metered.
/// </summary>
public static class LedSyncService
{
    public const int MaxDelayMs = 500;

    public static int DelayMs { get; private set; }

    private static string PreferencePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EventPlayerDesktop", "led-sync.txt");

    public static void Load()
    {
        try
        {
            if (File.Exists(PreferencePath) && int.TryParse(File.ReadAllText(PreferencePath).Trim(), out var ms))
                DelayMs = Math.Clamp(ms, 0, MaxDelayMs);
        }
        catch
        {
            DelayMs = 0;
        }
    }

    public static void SetDelay(int milliseconds)
    {
        DelayMs = Math.Clamp(milliseconds, 0, MaxDelayMs);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            File.WriteAllText(PreferencePath, DelayMs.ToString());
        }
        catch
        {
            // the delay still applies for this session
        }
    }
}
