using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.Audio.Windows;
using EventPlayerDesktop.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using EventPlayerDesktop.App.Controls;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.App.Views;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Autoplay;
using EventPlayerDesktop.Core.GamePackages;
using EventPlayerDesktop.Core.Update;
using EventPlayerDesktop.Core.UiState;
using EventPlayerDesktop.Core.Library;
using EventPlayerDesktop.Core.Log;
using EventPlayerDesktop.Core.Scene;

namespace EventPlayerDesktop.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private double masterRmsLevel;

    [ObservableProperty]
    private IReadOnlyList<float> spectrumBands = new float[AudioEngine.SpectrumBandCount];

    [ObservableProperty]
    private double masterPeakHold;

    [ObservableProperty]
    private double masterLeftPeakHold;

    [ObservableProperty]
    private double masterRightPeakHold;

    [ObservableProperty]
    private bool masterClipping;

    [ObservableProperty]
    private bool isPlayerAreaCollapsed;

    [RelayCommand]
    private void TogglePlayerArea()
    {
        IsPlayerAreaCollapsed = !IsPlayerAreaCollapsed;
    }

    [ObservableProperty]
    private int _batteryPercent = -1;

    partial void OnBatteryPercentChanged(int value) => OnPropertyChanged(nameof(BatteryText));

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CancelAudioSettingsApply()
    {
        // Rolls back only when some audio setting differs from the snapshot taken on opening the
        // panel, so cancelling without edits does not reconfigure the engine.
        if (SelectedDriverMode != _originalDriverMode
            || SelectedAudioChoice != _originalAudioChoice
            || SelectedBufferFrames != _originalBufferFrames
            || SelectedSampleRate != _originalSampleRate
            || LinkLeftRightHardware != _originalLinkLeftRightHardware
            || LeftHardwareDevice != _originalLeftHardwareDevice
            || LeftHardwareChannel != _originalLeftHardwareChannel
            || RightHardwareDevice != _originalRightHardwareDevice
            || RightHardwareChannel != _originalRightHardwareChannel)
        {
            SelectedDriverMode = _originalDriverMode;
            SelectedAudioChoice = _originalAudioChoice;
            SelectedBufferFrames = _originalBufferFrames;
            SelectedSampleRate = _originalSampleRate;
            LinkLeftRightHardware = _originalLinkLeftRightHardware;
            LeftHardwareDevice = _originalLeftHardwareDevice;
            LeftHardwareChannel = _originalLeftHardwareChannel;
            RightHardwareDevice = _originalRightHardwareDevice;
            RightHardwareChannel = _originalRightHardwareChannel;
            // Route 0 and route 1 are indexed directly, so AudioRoutes must hold at least two
            // entries here; when the snapshot is shorter, FindDevice gets null and the current
            // source pair on route 0 is kept.
            AudioRoutes[0].SelectedDevice = FindDevice(_originalAudioRoutes.Count > 0 ? _originalAudioRoutes[0].DeviceId : null);
            AudioRoutes[0].SelectedSourcePair = _originalAudioRoutes.Count > 0 ? _originalAudioRoutes[0].SelectedSourcePair : AudioRoutes[0].SelectedSourcePair;
            AudioRoutes[1].SelectedDevice = FindDevice(_originalAudioRoutes.Count > 1 ? _originalAudioRoutes[1].DeviceId : null);
            // The flag stays raised only while hardware routes are re-synced from the restored
            // selections, and the finally block clears it even if the sync throws.
            IsRestoringAudioSettings = true;
            try
            {
                SyncHardwareRoutesFromSelections();
            }
            finally
            {
                IsRestoringAudioSettings = false;
            }
            // Route snapshots are restored after the sync and before the configuration is applied,
            // so the engine receives the rolled-back routing.
            RestoreRouteSnapshots();
            ApplyAudioSettingsConfiguration();
        }

        // Native low latency is switched off whenever the panel closes on a WASAPI mode, even if
        // no setting was rolled back.
        if (_engine.IsNativeLowLatencyEnabled
            && SelectedDriverMode is "WASAPI Shared" or "WASAPI Exclusive")
        {
            IsNativeLowLatency = false;
        }

        IsAudioSettingsPanelOpen = false;
    }
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ConfirmAudioSettingsApply()
    {
        // Confirming puts the master volume back to the value saved earlier under
        // _originalMasterVolume, rather than keeping any change made while the panel was open.
        MasterVolume = _originalMasterVolume;
        IsAudioSettingsPanelOpen = false;
    }
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenAudioControlPanel()
    {
        if (SelectedDriverMode == "ASIO")
        {
            // The first route with a device supplies the ASIO name, then the engine's ASIO device
            // name, and an empty string when neither is set.
            string asioDeviceName = AudioRoutes.FirstOrDefault(r => r.SelectedDevice is not null)?.SelectedDevice?.Name
                ?? _engine.AsioDeviceName ?? "";
            AudioOutputService.OpenAsioControlPanel(asioDeviceName);
        }
    }

    [ObservableProperty]
    private string? selectedDriverMode;

    [ObservableProperty]
    private AudioOutputChoice? selectedAudioChoice;

    [ObservableProperty]
    private int selectedBufferFrames = 256;

    [ObservableProperty]
    private int selectedSampleRate = 48000;

    [ObservableProperty]
    private bool restoreLastSession;

    [ObservableProperty]
    private bool hideWindowScrollbars;

    [ObservableProperty]
    private bool isAutoPlayPanelOpen;

    [ObservableProperty]
    private bool isLyricsPanelOpen;

    [ObservableProperty]
    private double fadeSeconds = 0.2;

    [ObservableProperty]
    private double balanceAnimationSeconds = 5.0;

    [ObservableProperty]
    private int ledSyncMilliseconds;

    [ObservableProperty]
    private double masterVolume = 1.0;

    [ObservableProperty]
    private double outputBalance = 0.5;

    partial void OnSelectedDriverModeChanged(string? value)
    {
        OnPropertyChanged(nameof(IsAsioMode));
        OnPropertyChanged(nameof(IsWasapiMode));
        OnPropertyChanged(nameof(IsMmeMode));
        OnPropertyChanged(nameof(ShowSampleRateSelector));
        OnPropertyChanged(nameof(ShowSampleRateDefault));
        OnPropertyChanged(nameof(ShowAsioBuffer));
        OnPropertyChanged(nameof(ShowLatencySelector));
        OnPropertyChanged(nameof(ShowLatencyDefault));
        OnPropertyChanged(nameof(ShowAsioControlPanel));
        OnPropertyChanged(nameof(RoutingCardTitleMargin));
        // Until the routes are ready, only the mode-dependent bindings are refreshed; device lists
        // and routes are not rebuilt and nothing is marked dirty.
        if (!_audioRoutesReady)
            return;
        BuildAudioDevices(null);
        RebuildAudioRoutes(null);
        MarkAudioSettingsDirty();
    }

    partial void OnSelectedAudioChoiceChanged(AudioOutputChoice? value)
    {
        RefreshSampleRateChoices();
        if (!_audioRoutesReady)
            return;
        // Only ASIO and WASAPI Exclusive rebuild routes when the output choice changes, keeping
        // each slot's device and channels under the mode's backend.
        if (IsAsioMode || SelectedDriverMode == "WASAPI Exclusive")
        {
            string backend = BackendForMode(SelectedDriverMode);
            RebuildAudioRoutes(AudioRoutes
                .Select(r => new AudioSlotRoute(r.Slot, backend, r.SelectedDevice?.Id, r.LeftChannel - 1, r.LeftChannel, r.RightChannel))
                .ToList());
        }
    }

    partial void OnSelectedSampleRateChanged(int value)
    {
        // SelectedSampleRate and SelectedSampleRateItem mirror each other; the inequality check in
        // the item handler stops the two from setting each other in a loop.
        SelectedSampleRateItem = value;
    }

    partial void OnSelectedSampleRateItemChanged(int? value)
    {
        if (value is int rate && rate != SelectedSampleRate)
            SelectedSampleRate = rate;
    }

    partial void OnHideWindowScrollbarsChanged(bool value)
    {
        // The scrollbar preference file holds "1" or "0". Any failure to write it is swallowed,
        // and scrollbar visibility is still applied afterwards.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ScrollbarPreferencePath)!);
            File.WriteAllText(ScrollbarPreferencePath, value ? "1" : "0");
        }
        catch
        {
        }
        ApplyScrollBarVisibility();
    }

    partial void OnIsAutoPlayPanelOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsRightPanelExpanded));
        OnPropertyChanged(nameof(IsAutoPlayMiniVisible));
        OnPropertyChanged(nameof(IsLyricsTabActive));
        OnPropertyChanged(nameof(AutoPlayPanelOpacity));
        OnPropertyChanged(nameof(LyricsPanelOpacity));
        UpdateRightRailTransform();
    }

    partial void OnIsLyricsPanelOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsRightPanelExpanded));
        OnPropertyChanged(nameof(IsAutoPlayMiniVisible));
        OnPropertyChanged(nameof(IsLyricsTabActive));
        OnPropertyChanged(nameof(AutoPlayPanelOpacity));
        OnPropertyChanged(nameof(LyricsPanelOpacity));
        UpdateRightRailTransform();
    }

    partial void OnFadeSecondsChanged(double value)
    {
        foreach (DeckViewModel deck in Decks)
            deck.FadeSeconds = value;
        // Pads can be null, so the fade reaches the pad banks only once they exist; decks are
        // always updated.
        var pads = Pads;
        if (pads is not null)
        {
            pads.Bank1.FadeSeconds = value;
            pads.Bank2.FadeSeconds = value;
        }
        OnPropertyChanged(nameof(FadeSecondsText));
    }

    partial void OnBalanceAnimationSecondsChanged(double value)
    {
        OnPropertyChanged(nameof(BalanceAnimationText));
    }

    partial void OnLedSyncMillisecondsChanged(int value)
    {
        EventPlayerDesktop.App.Controls.LedSyncService.SetDelay(value);
        OnPropertyChanged(nameof(LedSyncText));
    }

    partial void OnMasterVolumeChanged(double value)
    {
        // After dispose the engine is no longer written to, but the text binding still refreshes.
        // The same rule applies to balance and tone below.
        if (!_disposed)
            _engine.MasterVolume = (float)value;
        OnPropertyChanged(nameof(MasterVolumeText));
    }

    partial void OnOutputBalanceChanged(double value)
    {
        if (!_disposed)
            _engine.OutputBalance = (float)value;
        OnPropertyChanged(nameof(OutputBalanceText));
    }

    [ObservableProperty]
    private double masterToneLow = AudioEngine.MasterFilterMaxHz;

    partial void OnMasterToneLowChanged(double value)
    {
        if (!_disposed)
            _engine.MasterToneLow = (float)value;
        OnPropertyChanged(nameof(MasterToneLowText));
    }

    [ObservableProperty]
    private double masterToneHigh = AudioEngine.MasterFilterMinHz;

    partial void OnMasterToneHighChanged(double value)
    {
        if (!_disposed)
            _engine.MasterToneHigh = (float)value;
        OnPropertyChanged(nameof(MasterToneHighText));
    }

    [ObservableProperty]
    private DeskMode deskMode = DeskMode.FourTrack;

    partial void OnDeskModeChanged(DeskMode value)
    {
        OnPropertyChanged(nameof(IsFourTrack));
        OnPropertyChanged(nameof(IsTwoTrack));
        OnPropertyChanged(nameof(IsTwoTrackTwoPads));
        OnPropertyChanged(nameof(DeskModeText));
        OnPropertyChanged(nameof(PlayerPanelHeight));
        OnPropertyChanged(nameof(PlayerMinHeight));
        OnPropertyChanged(nameof(PlayerAreaHeight));
        OnPropertyChanged(nameof(LibraryAreaHeight));
        // Cover sizes are recalculated after the area height notifications and before the library
        // panel height notification.
        UpdateDeckCoverSizes();
        OnPropertyChanged(nameof(LibraryPanelHeight));
    }

    partial void OnIsPlayerAreaCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowFourTrackPanel));
        OnPropertyChanged(nameof(ShowTwoTrackPanel));
    }
}
