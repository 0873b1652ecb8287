using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.Audio.Windows;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Compression;
using EventPlayerDesktop.Core.Diagnostics;
using EventPlayerDesktop.Core.Library;
using EventPlayerDesktop.Core.Licensing;
using EventPlayerDesktop.Core.Marketing;
using EventPlayerDesktop.Core.Persistence;
using EventPlayerDesktop.Core.Playlists;
using EventPlayerDesktop.Core.Security;
using EventPlayerDesktop.Core.Tracks;
using EventPlayerDesktop.Core.Vault;
using EventPlayerDesktop.Desktop.Services;
namespace EventPlayerDesktop.App.ViewModels;
public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private bool isPremiumPanelOpen;

    [ObservableProperty]
    private bool isPremiumPromptOpen;

    [ObservableProperty]
    private bool restoreLastSession;

    /// <summary>
    /// Persists the toggle into settings only; nothing here reloads the session, so the value takes
    /// effect on a later start.
    /// </summary>
    partial void OnRestoreLastSessionChanged(bool value)
    {
        _settings.RestoreLastSessionOnStart = value;
    }

    /// <summary>Off = visible scrollbars on Library track list and Playlists tracks pane (user setting).</summary>
    [ObservableProperty]
    private bool hideWindowScrollbars;

    partial void OnHideWindowScrollbarsChanged(bool value)
    {
        _settings.LiveBroadcastMode = value;
    }

    /// <summary>Auto Play tab (Premium) in the same earth overlay family as Settings / Lyrics.</summary>
    [ObservableProperty]
    private bool isAutoPlayPanelOpen;

    /// <summary>
    /// Opening is gated: without Premium the flag is forced back to false and the Premium prompt is
    /// shown instead. Setting the flag false re-enters this handler, which then only detaches the
    /// history listener.
    /// </summary>
    partial void OnIsAutoPlayPanelOpenChanged(bool value)
    {
        if (!value)
        {
            DetachAutoPlayTriggerHistoryPropertyChanged();
            return;
        }

        // The close path runs first so a rejected open still detaches any listener left from a
        // previous open.
        if (!IsPremium)
        {
            IsAutoPlayPanelOpen = false;
            IsPremiumPromptOpen = true;
            return;
        }

        // Only one overlay in this family may be open at a time, so the sibling panels are closed
        // before the trigger history listener is attached.
        IsPremiumPanelOpen = false;
        IsSettingsPanelOpen = false;
        IsLyricsPanelOpen = false;
        IsPadSettingsOpen = false;
        IsAccountPanelOpen = false;
        AutoPlayExpanded = true;
        AttachAutoPlayTriggerHistoryPropertyChanged();
        OutAutoPlayPanel = default;
    }

    [ObservableProperty]
    private bool isSettingsPanelOpen;

    [ObservableProperty]
    private bool isLyricsPanelOpen;

    /// <summary>
    /// On close, the lyrics handlers, any pending rename flow and the hardwired transition planner
    /// are all reset; opening does nothing here.
    /// </summary>
    partial void OnIsLyricsPanelOpenChanged(bool value)
    {
        if (!value)
        {
            UnregisterLyricsPropertyChangedHandlers();
            CancelRenameMediaLyricsFlow();
            ResetHardwiredTransitionPlanner();
        }
    }

    [ObservableProperty]
    private bool isPadSettingsOpen;

    [ObservableProperty]
    private bool isAccountPanelOpen;

    [ObservableProperty]
    private bool isAboutPanelOpen;

    [ObservableProperty]
    private bool isLegalDocumentOpen;

    [ObservableProperty]
    private string legalDocumentTitle = "Terms of Service";

    [ObservableProperty]
    private string legalDocumentBody = "";

    [ObservableProperty]
    private bool isTrackDetailOpen;

    [ObservableProperty]
    private bool isDeckTakeoverConfirmOpen;

    [ObservableProperty]
    private bool isImportBlockedDialogOpen;

    [ObservableProperty]
    private TrackDetailViewModel? trackDetail;

    [ObservableProperty]
    private double fadeSeconds;

    /// <summary>
    /// Settings hold whole seconds, so the slider value is rounded, e.g. 2.6 becomes 3 and 2.5
    /// becomes 2 under the default banker's rounding. The user flag marks the fade as an explicit
    /// choice.
    /// </summary>
    partial void OnFadeSecondsChanged(double value)
    {
        _settings.TransportEquipment.FadeSeconds = (int)Math.Round(value);
        _settings.UserSetsFadeSeconds = true;
    }

    [ObservableProperty]
    private double balanceAnimationSeconds;

    partial void OnBalanceAnimationSecondsChanged(double value)
    {
        _settings.TransportEquipment.BalanceAnimationSeconds = value;
    }

    [ObservableProperty]
    private int ledSyncMilliseconds;

    partial void OnLedSyncMillisecondsChanged(int value)
    {
        _settings.TransportEquipment.LedSyncMilliseconds = value;
    }

    [ObservableProperty]
    private double masterVolume;

    /// <summary>
    /// The value is clamped to 0..100 before saving, e.g. 130 is stored as 100. Differences of
    /// 0.001 or less are ignored to avoid rewriting settings on tiny slider jitter. The bound
    /// property itself keeps the unclamped value.
    /// </summary>
    partial void OnMasterVolumeChanged(double value)
    {
        var clamped = Math.Clamp(value, 0, 100);
        if (Math.Abs(_settings.MasterVolume0To100 - clamped) > 0.001)
            _settings.MasterVolume0To100 = clamped;
        // Fire-and-forget; the engine update is not awaited, so a fault in it does not surface
        // here.
        _ = TryApplyMasterLevelToEnginesAsync();
    }

    [ObservableProperty]
    private double outputBalance;

    /// <summary>
    /// Balance and both tone bands go through the same pipeline apply after the setting is stored,
    /// so the output always reflects the saved value.
    /// </summary>
    partial void OnOutputBalanceChanged(double value)
    {
        _settings.TransportEquipment.OutputBalance = value;
        _ = ApplyPipelineSettingsAsync();
    }

    [ObservableProperty]
    private double masterToneLow;

    partial void OnMasterToneLowChanged(double value)
    {
        _settings.TransportEquipment.Tone.Low = value;
        _ = ApplyPipelineSettingsAsync();
    }

    [ObservableProperty]
    private double masterToneHigh;

    partial void OnMasterToneHighChanged(double value)
    {
        _settings.TransportEquipment.Tone.High = value;
        _ = ApplyPipelineSettingsAsync();
    }

    [ObservableProperty]
    private string statusText = "Ready";

    [ObservableProperty]
    private DeskMode deskMode = DeskMode.Mixer;

    /// <summary>
    /// Derived surface properties are raised first so the checks below read the new mode.
    /// </summary>
    partial void OnDeskModeChanged(DeskMode value)
    {
        _settings.LastDeskMode = value;
        OnPropertyChanged(nameof(IsMixerSurface));
        OnPropertyChanged(nameof(IsHardwiredSurface));
        OnPropertyChanged(nameof(IsManualSurface));
        OnPropertyChanged(nameof(ShowsMixerDeckChrome));
        OnPropertyChanged(nameof(ShowsTransportRangesShell));
        OnPropertyChanged(nameof(ViewOneStatusBar));
        OnPropertyChanged(nameof(AutoPlayCanUse));
        // Auto Play only works on the mixer surface, so leaving it closes the panel.
        if (!IsMixerSurface && IsAutoPlayPanelOpen)
            IsAutoPlayPanelOpen = false;
        // Leaving the manual view abandons any crossfade in progress and resets its progress to 0.
        if (!IsManualSurface)
        {
            CancelManualCrossfadeIfNeeded();
            ManualCrossfadeUiActive = false;
            ManualCrossfadeProgress = 0;
        }

        if (IsManualSurface)
        {
            RefreshManualCuePreview();
            RefreshManualCuePreviewSyncIfNeeded();
            RefreshManualViewSelectOptions();
            // Entry animation starts from 86% scale; the value is set before the animation runs so
            // it has a start point.
            ManualDiskBodyApproachScale = 0.86;
            _ = RunManualDiskBodyApproachScaleAnimationAsync();
        }
        else
            TrackManualCuePrepareTeardownMs(ConsumeLastManualCuePreviewPrepareElapsedMs());
        if (IsHardwiredSurface)
        {
            RefreshHardwiredCuePreview();
            RefreshHardwiredCuePreviewSyncIfNeeded();
            SyncHardwiredPlaylistFromTransport();
            // Do not run a solid-red solar blink on view entry. SyncLedColorToMasterBuss / solar
            // tick apply orange (both decks) or accent blue (no music) from existing LedIsRed/LedIsOrange.
            UpdateHardwiredComputedStatus();
            // The planner is reset synchronously, then rebuilt on a later dispatch once the status
            // above is current.
            ResetHardwiredTransitionPlanner();
            _ = DispatchAsync(UpdateHardwiredTransitionPlanner);
        }
        else
        {
            TrackHardwiredCuePrepareTeardownMs(ConsumeLastHardwiredCuePreviewPrepareElapsedMs());
            // Leaving the hardwired view returns the LEDs to their default colours; not awaited.
            _ = ResetLedColoursAsync();
        }
    }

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
}
