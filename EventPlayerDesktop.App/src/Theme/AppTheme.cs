/*
 * Keeps two fixed colour palettes and writes the chosen one into the application's resources as
 * solid brushes under Ep* keys, replacing the brush under each key. The mode string is stored in a
 * text file under local application data; reading falls back to "Dark" on a missing, unreadable or
 * unrecognised file, and write failures are ignored. Apply resolves "System" against the
 * platform's current theme variant and attaches one OS colour-change listener that re-applies
 * while the remembered mode is still "System". It then sets Avalonia's theme variant and notifies
 * the LED style service and ThemeChanged subscribers.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using EventPlayerDesktop.App.Controls;
using System;
using System.IO;

namespace EventPlayerDesktop.App.Theme;

/// <summary>Swaps every Ep* colour resource at runtime (Dark, Light, or System) and persists the choice.</summary>
public static class AppTheme
{
    /// <summary>
    /// Colours stay hex strings until Set parses them, so a malformed value throws inside Apply,
    /// not at type load.
    /// </summary>
    private static readonly Palette Light = new(
        Background: "#F9F9FF", BackgroundAlt: "#F1F3FA", Surface: "#FFFFFF", SurfaceRaised: "#F1F3FA",
        SurfaceHover: "#E7E8EE", SurfaceContainerLow: "#F4F3FA", AutoPlayTrackRow: "#E7EBF5",
        Border: "#C4C6D0", BorderSoft: "#DDE1E9", DeckSurface: "#FFFFFF", Divider: "#44474E",
        CoverPlaceholder: "#E1E2E8", RailInactive: "#E4E2E8", MixerPanel: "#D4D4D4", MixerLabel: "#1A1B20",
        Text: "#1A1B20", TextSecondary: "#44474E", TextMuted: "#74777F",
        Accent: "#415F91", Danger: "#BA1A1A", Success: "#386A20", Warning: "#7A5900",
        Icon: "#1A1B20");
    private static readonly Palette Dark = new(
        Background: "#121318", BackgroundAlt: "#1A1B20", Surface: "#1A1B20", SurfaceRaised: "#23242A",
        SurfaceHover: "#2B2C33", SurfaceContainerLow: "#1A1B20", AutoPlayTrackRow: "#20242E",
        Border: "#3A3B43", BorderSoft: "#2A2B32", DeckSurface: "#121820", Divider: "#9AA7B8",
        CoverPlaceholder: "#2A2B32", RailInactive: "#34353A", MixerPanel: "#000000", MixerLabel: "#FFFFFF",
        Text: "#E3E2E6", TextSecondary: "#CAC4D0", TextMuted: "#938F99",
        Accent: "#A8C7FA", Danger: "#FFB4AB", Success: "#B5CCBA", Warning: "#FFB95C",
        Icon: "#E3E2E6");

    /// <summary>
    /// Set once the OS listener is attached, so repeated Apply calls never add another handler.
    /// </summary>
    private static bool _systemListenerAttached;

    /// <summary>File holding the remembered appearance preference: "Dark", "Light", or "System".</summary>
    public static string PreferencePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EventPlayerDesktop", "appearance.txt");
    /// <summary>
    /// True when the last Apply resolved to the light palette, including "System" on a light OS.
    /// </summary>
    public static bool IsLight { get; private set; }

    /// <summary>Fires after the token brushes (and LED colours) are re-applied, so views that bind palette
    /// colours in code can refresh.</summary>
    public static event EventHandler? ThemeChanged;

    /// <summary>Last applied mode, so "System" follows the OS live.</summary>
    private static string _mode = "Dark";

    /// <summary>
    /// Accepts only exact, case-sensitive values after trimming, so "light" falls back to "Dark".
    /// </summary>
    public static string LoadPreference()
    {
        try
        {
            if (File.Exists(PreferencePath))
            {
                var value = File.ReadAllText(PreferencePath).Trim();
                if (value is "Light" or "Dark" or "System") return value;
            }
        }
        catch { /* default below */ }
        return "Dark";
    }

    public static void SavePreference(string mode)
    {
        try
        {
            // The folder is created first because WriteAllText fails when it is missing; the mode
            // is written unchecked and LoadPreference rejects unknown values.
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            File.WriteAllText(PreferencePath, mode);
        }
        catch { /* preference is best-effort */ }
    }

    public static void Apply(string mode)
    {
        // With no running application there are no resources to update, so _mode is left
        // unchanged.
        if (Application.Current is not { } app) return;
        _mode = mode;

        // Subscribe once so "System" tracks the OS light/dark switch live.
        if (!_systemListenerAttached && app.PlatformSettings is { } settings)
        {
            _systemListenerAttached = true;
            // The handler re-checks _mode and posts to the UI thread, so choosing Dark or Light
            // stops live following without unsubscribing.
            settings.ColorValuesChanged += (_, _) =>
            {
                if (_mode == "System")
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => Apply("System"));
            };
        }

        // "Dark", any other string, and "System" without platform settings all resolve to the dark
        // palette.
        var light = mode == "Light"
            || (mode == "System" && app.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Light);
        IsLight = light;
        var p = light ? Light : Dark;
        Set(app, "EpBackgroundBrush", p.Background);
        Set(app, "EpBackgroundAltBrush", p.BackgroundAlt);
        Set(app, "EpSurfaceBrush", p.Surface);
        Set(app, "EpSurfaceRaisedBrush", p.SurfaceRaised);
        Set(app, "EpSurfaceContainerLowBrush", p.SurfaceContainerLow);
        Set(app, "EpAutoPlayTrackRowBrush", p.AutoPlayTrackRow);
        Set(app, "EpRailInactiveBrush", p.RailInactive);
        Set(app, "EpMixerPanelBrush", p.MixerPanel);
        Set(app, "EpMixerLabelBrush", p.MixerLabel);
        Set(app, "EpSurfaceHoverBrush", p.SurfaceHover);
        Set(app, "EpBorderBrush", p.Border);
        Set(app, "EpBorderSoftBrush", p.BorderSoft);
        Set(app, "EpTextBrush", p.Text);
        Set(app, "EpTextSecondaryBrush", p.TextSecondary);
        Set(app, "EpTextMutedBrush", p.TextMuted);
        Set(app, "EpAccentBrush", p.Accent);
        // The selected tree row uses pale accent fill, derived from the accent so it reads as a selection
        // in either theme.
        SetWithOpacity(app, "EpTreeSelectedBrush", p.Accent, 0x1F);
        Set(app, "EpDangerBrush", p.Danger);
        Set(app, "EpSuccessBrush", p.Success);
        Set(app, "EpWarningBrush", p.Warning);
        Set(app, "EpIconBrush", p.Icon);
        Set(app, "EpDeckSurfaceBrush", p.DeckSurface);
        // This colour is not part of Palette, so both values are chosen inline.
        Set(app, "EpSystemInfoBrush", light ? "#E0E0E0" : "#4C4C4C");
        Set(app, "EpDividerBrush", p.Divider);
        Set(app, "EpCoverPlaceholderBrush", p.CoverPlaceholder);
        app.RequestedThemeVariant = light ? ThemeVariant.Light : ThemeVariant.Dark;
        // Brushes are replaced before these notifications, so listeners that read resources see
        // the new colours.
        LedStyleService.NotifyThemeChanged();
        ThemeChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Each call makes a new brush and replaces the resource instead of changing the old brush.
    /// </summary>
    private static void Set(Application app, string key, string color) =>
        app.Resources[key] = new SolidColorBrush(Color.Parse(color));

    private static void SetWithOpacity(Application app, string key, string color, byte alpha)
    {
        var c = Color.Parse(color);
        // Keeps the RGB and replaces the alpha; with 0x1F (31 of 255, about 12%), #415F91 becomes
        // #1F415F91.
        app.Resources[key] = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
    }

    /// <summary>
    /// Parameter order differs from the initialisers above; the named arguments put each value in
    /// its field.
    /// </summary>
    private sealed record Palette(
        string Background, string BackgroundAlt, string Surface, string SurfaceRaised, string SurfaceHover,
        string Border, string BorderSoft, string Text, string TextSecondary, string TextMuted,
        string Accent, string Danger, string Success, string Warning, string Icon,
        string DeckSurface, string Divider, string CoverPlaceholder,
        string SurfaceContainerLow, string AutoPlayTrackRow, string RailInactive,
        string MixerPanel, string MixerLabel);
}
