/*
 * Holds the state of the main window view model: the audio engine and deck set, preview playback,
 * persistence paths, and many [ObservableProperty] fields from which the CommunityToolkit source
 * generator creates public properties that raise change notifications. Computed read-only
 * properties turn DeskMode, SelectedDriverMode, the theme and language strings and the engine's
 * backend name into visibility flags, layout sizes and display labels. Each is re-evaluated on
 * every read. None of them raises its own change notification within this part. The file and
 * folder pickers are delegates that the window assigns and the view model awaits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.Audio.Windows;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Network;
using EventPlayerDesktop.App.Controls;
using EventPlayerDesktop.App.Services;

namespace EventPlayerDesktop.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Not readonly, so the engine can be replaced; BackendText and the other backend labels read
    /// whichever engine is current each time they are evaluated.
    /// </summary>
    private IAudioEngine _engine;
    private readonly AudioDeckSet _deckSet;
    private PreviewAudioPlayer _previewAudio;
    private DeckViewModel _previewDeck;
    private bool _disposed;
    /// <summary>
    /// Compared ordinally with "Light", "Dark" and "System", so any other value leaves all three
    /// theme flags false and makes AppLogoSource pick the white logo.
    /// </summary>
    private string _themeMode = "Light";
    /// <summary>
    /// Matched exactly against "zh-CN", "zh-TW", "en" and "System"; any other value leaves every
    /// language flag false.
    /// </summary>
    private string _languageMode = "zh-CN";
    private CancellationTokenSource _balanceAnimation;
    private readonly ApiClient _api = new();
    private readonly string _audioPreferencesPath;
    private readonly string _lastGoodAudioPreferencesPath;
    private readonly string _sessionStatePath;
    private bool _skipSessionSave;
    private readonly EventPlayerDesktop.App.Services.PremiumAccess _premium = new();
    private AudioPreferences _appliedAudioPreferences;
    /// <summary>
    /// The generator turns each camelCase field marked like this into a PascalCase property, such
    /// as IsPremiumUnlocked, that raises PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty]
    private bool isPremiumUnlocked;

    [ObservableProperty]
    private bool isFullScreen;
    [ObservableProperty]
    private string clockText;

    [ObservableProperty]
    private int batteryPercent;

    [ObservableProperty]
    private bool isCharging;

    [ObservableProperty]
    private int signalLevel;
    private DateTime _lastSystemInfoUpdate;

    [ObservableProperty]
    private string premiumStatusText;

    [ObservableProperty]
    private string selectedDriverMode;

    [ObservableProperty]
    private int selectedAsioBufferSamples;

    [ObservableProperty]
    private AudioOutputChoice selectedAudioChoice;

    [ObservableProperty]
    private int selectedSampleRate;

    [ObservableProperty]
    private int? selectedSampleRateItem;

    [ObservableProperty]
    private int selectedBufferMilliseconds;

    [ObservableProperty]
    private string audioRoutingStatus;
    private bool _audioRoutesReady;
    private bool _audioAutoSaveReady;
    private DispatcherTimer _audioSaveTimer;

    [ObservableProperty]
    private bool isAudioApplyConfirmOpen;

    [ObservableProperty]
    private bool isPremiumPanelOpen;

    [ObservableProperty]
    private bool isPremiumPromptOpen;

    /// <summary>
    /// Starts as true, so restoring the last session is on unless something turns it off.
    /// </summary>
    [ObservableProperty]
    private bool restoreLastSession = true;

    [ObservableProperty]
    private bool hideWindowScrollbars;

    [ObservableProperty]
    private bool isAutoPlayPanelOpen;

    [ObservableProperty]
    private bool isSettingsPanelOpen;

    [ObservableProperty]
    private bool isLyricsPanelOpen;

    [ObservableProperty]
    private bool isPadSettingsOpen;

    [ObservableProperty]
    private bool isAccountPanelOpen;

    [ObservableProperty]
    private bool isAboutPanelOpen;

    [ObservableProperty]
    private bool isLegalDocumentOpen;

    [ObservableProperty]
    private string legalDocumentTitle;

    [ObservableProperty]
    private string legalDocumentBody;

    [ObservableProperty]
    private bool isTrackDetailOpen;

    [ObservableProperty]
    private bool isDeckTakeoverConfirmOpen;

    [ObservableProperty]
    private bool isImportBlockedDialogOpen;
    private Action _pendingDeckTakeover;

    [ObservableProperty]
    private TrackDetailViewModel trackDetail;

    /// <summary>
    /// FadeSecondsText shows this default as "5s".
    /// </summary>
    [ObservableProperty]
    private double fadeSeconds = 5;

    [ObservableProperty]
    private double balanceAnimationSeconds = 10;

    [ObservableProperty]
    private int ledSyncMilliseconds = 50;

    /// <summary>
    /// The default of 1 is shown by MasterVolumeText as 100 percent.
    /// </summary>
    [ObservableProperty]
    private double masterVolume = 1;

    /// <summary>
    /// The value 100 is the centre point, because OutputBalanceText subtracts 100 before it picks
    /// the L, C or R label.
    /// </summary>
    [ObservableProperty]
    private double outputBalance = 100;

    [ObservableProperty]
    private double masterToneLow = 1;

    [ObservableProperty]
    private double masterToneHigh = 1;

    [ObservableProperty]
    private string statusText;

    [ObservableProperty]
    private DeskMode deskMode = DeskMode.FourTrack;

    [ObservableProperty]
    private double masterPeakLevel;

    [ObservableProperty]
    private double masterLeftPeakLevel;

    [ObservableProperty]
    private double masterRightPeakLevel;

    [ObservableProperty]
    private double masterLeftRmsLevel;

    [ObservableProperty]
    private double masterRightRmsLevel;

    [ObservableProperty]
    private double masterLeftVuLevel;

    [ObservableProperty]
    private double masterRightVuLevel;

    [ObservableProperty]
    private bool masterLeftClipping;

    [ObservableProperty]
    private bool masterRightClipping;

    [ObservableProperty]
    private double masterRmsLevel;

    [ObservableProperty]
    private IReadOnlyList<float> spectrumBands;

    [ObservableProperty]
    private double masterPeakHold;

    [ObservableProperty]
    private double masterLeftPeakHold;

    [ObservableProperty]
    private double masterRightPeakHold;

    [ObservableProperty]
    private bool masterClipping;
    private DateTime _clipUntil;
    private readonly Core.Audio.DigitalVuMeter _digitalVuMeter = new();
    /// <summary>
    /// Starts timing when the view model instance is built and keeps running for its whole
    /// lifetime.
    /// </summary>
    private readonly Stopwatch _meterClock = Stopwatch.StartNew();

    [ObservableProperty]
    private bool isPlayerAreaCollapsed;

    /// <summary>
    /// [RelayCommand] generates TogglePlayerAreaCommand from this method. Flipping the flag changes
    /// ShowFourTrackPanel and ShowTwoTrackPanel, which both require the area not to be collapsed.
    /// </summary>
    [RelayCommand]
    private void TogglePlayerArea() => IsPlayerAreaCollapsed = !IsPlayerAreaCollapsed;

    public ObservableCollection<DeckViewModel> Decks { get; }
    public AutoPlayViewModel AutoPlay { get; }
    public PadsViewModel Pads { get; }
    public LibraryViewModel Library { get; }
    public LyricsViewModel Lyrics { get; }
    public AccountViewModel Account { get; }
    public ObservableCollection<AudioOutputChoice> AudioChoices { get; } = [];
    public string BatteryText => $"{BatteryPercent}%";

    public ObservableCollection<string> AudioDriverModes { get; } = [];
    public ObservableCollection<AudioOutputChoice> AudioDevices { get; } = [];
    public ObservableCollection<int> AsioBufferSamples { get; } = [];
    /// <summary>
    /// The equality checks in IsAsioMode and IsMmeMode need an exact match. IsWasapiMode accepts
    /// any mode text that starts with WASAPI, and because it calls StartsWith it requires
    /// SelectedDriverMode to be non-null.
    /// </summary>
    public bool IsAsioMode => SelectedDriverMode == "ASIO";
    public bool IsWasapiMode => SelectedDriverMode.StartsWith("WASAPI", StringComparison.Ordinal);
    public bool IsMmeMode => SelectedDriverMode == "MME";
    /// <summary>
    /// The sample-rate picker is shown for every mode except MME. The latency picker is shown for
    /// WASAPI and MME, while ASIO gets the buffer-size list and the default-latency label instead.
    /// </summary>
    public bool ShowSampleRateSelector => !IsMmeMode;
    public bool ShowSampleRateDefault => IsMmeMode;
    public bool ShowAsioBuffer => IsAsioMode;
    public bool ShowLatencySelector => IsWasapiMode || IsMmeMode;
    public bool ShowLatencyDefault => IsAsioMode;
    public bool ShowAsioControlPanel => IsAsioMode;

    /// <summary>
    /// The routing card title gets an 18-pixel bottom margin in every mode except ASIO.
    /// </summary>
    public Thickness RoutingCardTitleMargin => IsAsioMode ? new Thickness(0) : new Thickness(0, 0, 0, 18);
    public ObservableCollection<int> AudioSampleRates { get; } = [];
    public ObservableCollection<int> AudioBufferMilliseconds { get; } = [];
    public ObservableCollection<AudioRouteViewModel> AudioRoutes { get; } = [];
    public ObservableCollection<AudioDeviceProfileViewModel> AudioDeviceProfiles { get; } = [];
    public PremiumViewModel Premium { get; }

    public bool IsFourTrack => DeskMode == DeskMode.FourTrack;
    public bool IsTwoTrack => DeskMode == DeskMode.TwoTrack;
    /// <summary>
    /// Uses !IsTwoTrack, not IsFourTrack, so TwoTrackTwoPads also shows the four-track panel. For
    /// example, TwoTrackTwoPads gives IsTwoTrack false, so this is true unless the player area is
    /// collapsed.
    /// </summary>
    public bool ShowFourTrackPanel => !IsTwoTrack && !IsPlayerAreaCollapsed;
    public bool ShowTwoTrackPanel => IsTwoTrack && !IsPlayerAreaCollapsed;
    public bool IsTwoTrackTwoPads => DeskMode == DeskMode.TwoTrackTwoPads;
    /// <summary>
    /// The default arm sends any undefined DeskMode value to the four-track label.
    /// </summary>
    public string DeskModeText => DeskMode switch
    {
        DeskMode.FourTrack => "四轨播放面板",
        DeskMode.TwoTrack => "双轨播放面板",
        DeskMode.TwoTrackTwoPads => "双轨+双打击垫播放面板",
        _ => "四轨播放面板"
    };

    public bool IsLightTheme => _themeMode == "Light";
    public bool IsDarkTheme => _themeMode == "Dark";
    public bool IsSystemTheme => _themeMode == "System";
    public bool IsChineseSimplified => _languageMode == "zh-CN";
    public bool IsChineseTraditional => _languageMode == "zh-TW";
    public bool IsEnglish => _languageMode == "en";
    public bool IsSystemLanguage => _languageMode == "System";
    public IReadOnlyList<LedStyleOption> LedStyles => LedStyleService.Options;
    /// <summary>
    /// A new Bitmap is loaded on every read of this property; every theme except "Light" gets the
    /// white logo.
    /// </summary>
    public Bitmap AppLogoSource => LoadLogo(IsLightTheme
        ? "avares://EventPlayerDesktop.App/Assets/app_logo_bk.png"
        : "avares://EventPlayerDesktop.App/Assets/app_logo_wh.png");

    /// <summary>
    /// Returns null if the asset is missing or cannot be decoded, so the bound image shows nothing
    /// instead of throwing.
    /// </summary>
    private static Bitmap LoadLogo(string uri)
    {
        try
        {
            // The using declaration disposes the asset stream when the method returns.
            using var stream = AssetLoader.Open(new Uri(uri));
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }

    public double PlayerMinHeight => DeskMode switch
    {
        DeskMode.TwoTrack => 300,
        DeskMode.TwoTrackTwoPads => 400,
        _ => 330
    };

    /// <summary>
    /// Depends only on IsTwoTrack, so TwoTrackTwoPads gets the same 318 as four-track;
    /// LibraryAreaHeight below works the same way.
    /// </summary>
    public double PlayerAreaHeight => IsTwoTrack ? 178 : 318;

    public double LibraryAreaHeight => IsTwoTrack ? 508 : 366;

    public double PlayerPanelHeight => DeskMode switch
    {
        DeskMode.TwoTrack => 240,
        DeskMode.TwoTrackTwoPads => 320,
        _ => 270
    };

    public double LibraryPanelHeight => DeskMode switch
    {
        DeskMode.TwoTrack => 250,
        DeskMode.TwoTrackTwoPads => 190,
        _ => 220
    };

    public string BackendText => $"{_engine.BackendName} · {_engine.OutputDeviceName}";

    /// <summary>
    /// Any backend whose name lacks "ASIO" is labelled WASAPI, including one that BackendShortLabel
    /// would call SILENT.
    /// </summary>
    public string ShortBackendText =>
        !_engine.BackendName.Contains("ASIO", StringComparison.OrdinalIgnoreCase)
            ? $"WASAPI · {_engine.OutputDeviceName}"
            : $"ASIO · {_engine.OutputDeviceName}";

    /// <summary>
    /// Checks for ASIO before WASAPI, case-insensitively; a name that matches neither falls through
    /// to "SILENT".
    /// </summary>
    public string BackendShortLabel =>
        _engine.BackendName.Contains("ASIO", StringComparison.OrdinalIgnoreCase) ? "ASIO"
        : _engine.BackendName.Contains("WASAPI", StringComparison.OrdinalIgnoreCase) ? "WASAPI"
        : "SILENT";
    public string AppVersionText { get; } = ResolveAppVersionText();
    /// <summary>
    /// Reads the shared UpdateState on each access, so binding clients only see a change when
    /// OnUpdateStateChanged raises the notification.
    /// </summary>
    public bool HasNewVersion => UpdateState.HasNewVersion;

    private void OnUpdateStateChanged(object sender, EventArgs e)
    {
        // Post moves the notification onto the UI thread, whichever thread raised the update
        // event.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(HasNewVersion)));
    }

    /// <summary>
    /// Returns "v1.0.0000" when the informational version attribute is missing or blank.
    /// </summary>
    private static string ResolveAppVersionText()
    {
        var informational = typeof(MainWindowViewModel).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (string.IsNullOrWhiteSpace(informational))
            return "v1.0.0000";

        // Drops the build metadata after '+', so "1.2.3+abc" becomes "v1.2.3". The check is plus >
        // 0, so a '+' at index 0 keeps the whole string.
        var plus = informational.IndexOf('+');
        return "v" + (plus > 0 ? informational[..plus] : informational);
    }
    /// <summary>
    /// The P0 format multiplies by 100 with no decimals, so 0.75 becomes 75 percent; the spacing
    /// and placement of the percent sign follow the current culture.
    /// </summary>
    public string MasterVolumeText => $"{MasterVolume:P0}";
    /// <summary>
    /// "0.#" keeps at most one decimal and drops a trailing zero: 2.5 gives "2.5s" and 5 gives
    /// "5s".
    /// </summary>
    public string FadeSecondsText => $"{FadeSeconds:0.#}s";
    public string BalanceAnimationText => $"{BalanceAnimationSeconds:0}s";
    public string LedSyncText => $"{LedSyncMilliseconds} ms";
    public string OutputBalanceText
    {
        get
        {
            // Math.Round uses banker's rounding by default. For example, 85 gives -15, shown as "L
            // 15"; 112.6 gives 12.6, rounded to 13, shown as "R 13"; 100.5 gives 0.5, rounded to
            // 0, shown as "C".
            var value = (int)Math.Round(OutputBalance - 100);
            return value switch
            {
                < 0 => $"L {Math.Abs(value)}",
                0 => "C",
                _ => $"R {value}"
            };
        }
    }
    public string MasterToneLowText => FormatTone(MasterToneLow);
    public string MasterToneHighText => FormatTone(MasterToneHigh);
    /// <summary>
    /// The window assigns these picker delegates. They stay null until it does, and each returns a
    /// task that the caller awaits for the chosen path or paths.
    /// </summary>
    public Func<Task<string>> FilePicker { get; set; }
    public Func<Task<IReadOnlyList<string>>> AudioFilesPicker { get; set; }
    public Func<Task<string>> XmlFilePicker { get; set; }
    public Func<Task<string>> LyricsFilePicker { get; set; }
    public Func<Task<string>> FolderPicker { get; set; }
    public Func<Task<string>> ImageFilePicker { get; set; }
}
