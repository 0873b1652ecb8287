/*
 * Reacts to changes of the main window's observable properties through the partial change hooks
 * that CommunityToolkit generates, which run after a new value is stored. Most hooks raise change
 * notifications for computed properties that read the changed value. Others push the value to the
 * audio engine, the decks, the pads or auto-play, or save it to a preference file. Audio device
 * and route rebuilds wait until `_audioRoutesReady` is set, and engine writes stop once
 * `_disposed` is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EventPlayerDesktop.Audio.Windows;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using EventPlayerDesktop.App.Controls;
using EventPlayerDesktop.App.Views;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Library;

namespace EventPlayerDesktop.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    partial void OnBatteryPercentChanged(int value) => OnPropertyChanged(nameof(BatteryText));

    /// <summary>
    /// Each property raised here is computed from the selected driver mode, so the bindings re-read
    /// them whenever the mode changes.
    /// </summary>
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
        // Until routes are ready, a mode change only refreshes bindings and does not rebuild
        // devices or mark settings dirty.
        if (!_audioRoutesReady)
            return;
        // Devices are rebuilt before routes, and only after both is the audio configuration
        // flagged as dirty.
        BuildAudioDevices(null);
        RebuildAudioRoutes(null);
        MarkAudioSettingsDirty();
    }

    partial void OnSelectedAudioChoiceChanged(AudioOutputChoice? value)
    {
        // Sample rate choices follow the selected output even before routes are ready.
        RefreshSampleRateChoices();
        if (!_audioRoutesReady)
            return;
        // Only ASIO and WASAPI Exclusive rebuild routes here, reusing each slot's device and
        // channels under the backend for the current mode; a route with LeftChannel 3 passes 2 and
        // then 3.
        if (IsAsioMode || SelectedDriverMode == "WASAPI Exclusive")
        {
            string backend = BackendForMode(SelectedDriverMode);
            RebuildAudioRoutes(AudioRoutes
                .Select(r => new AudioSlotRoute(r.Slot, backend, r.SelectedDevice?.Id, r.LeftChannel - 1, r.LeftChannel, r.RightChannel))
                .ToList());
        }
    }

    /// <summary>
    /// `SelectedSampleRate` and `SelectedSampleRateItem` mirror each other.
    /// </summary>
    partial void OnSelectedSampleRateChanged(int value)
    {
        SelectedSampleRateItem = value;
    }

    partial void OnSelectedSampleRateItemChanged(int? value)
    {
        // Writing back only when the value differs stops the two hooks from calling each other
        // endlessly, and a null item leaves the rate unchanged.
        if (value is int rate && rate != SelectedSampleRate)
            SelectedSampleRate = rate;
    }

    partial void OnHideWindowScrollbarsChanged(bool value)
    {
        // The preference is stored as "1" or "0", and any failure to write it is ignored, so
        // visibility is still applied.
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

    /// <summary>
    /// The auto-play and lyrics hooks raise the same set because the right rail's layout depends on
    /// both flags.
    /// </summary>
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
        // One fade length is shared by every deck, both pad banks when pads exist, and the
        // auto-play crossfade.
        foreach (DeckViewModel deck in Decks)
            deck.FadeSeconds = value;
        var pads = Pads;
        if (pads is not null)
        {
            pads.Bank1.FadeSeconds = value;
            pads.Bank2.FadeSeconds = value;
        }
        // Auto-play crossfades at the same length.
        if (AutoPlay is not null)
            AutoPlay.CrossfadeSeconds = value;
        SaveNumberPreference("fade-seconds.txt", value);
        OnPropertyChanged(nameof(FadeSecondsText));
    }

    partial void OnBalanceAnimationSecondsChanged(double value)
    {
        SaveNumberPreference("balance-animation-seconds.txt", value);
        OnPropertyChanged(nameof(BalanceAnimationText));
    }

    partial void OnLedSyncMillisecondsChanged(int value)
    {
        // Besides updating its text, the LED delay is passed straight to the sync service.
        LedSyncService.SetDelay(value);
        OnPropertyChanged(nameof(LedSyncText));
    }

    partial void OnMasterVolumeChanged(double value)
    {
        // After disposal the engine is no longer written, but the text notification is still
        // raised; the value is narrowed to float.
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

    partial void OnMasterToneLowChanged(double value)
    {
        if (!_disposed)
            _engine.MasterToneLow = (float)value;
        OnPropertyChanged(nameof(MasterToneLowText));
    }

    partial void OnMasterToneHighChanged(double value)
    {
        if (!_disposed)
            _engine.MasterToneHigh = (float)value;
        OnPropertyChanged(nameof(MasterToneHighText));
    }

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
        // Deck cover sizes are recomputed after the area heights are notified and before the
        // library panel height.
        UpdateDeckCoverSizes();
        OnPropertyChanged(nameof(LibraryPanelHeight));
    }

    partial void OnIsPlayerAreaCollapsedChanged(bool value)
    {
        // Collapsing the player area changes which desk panel is shown.
        OnPropertyChanged(nameof(ShowFourTrackPanel));
        OnPropertyChanged(nameof(ShowTwoTrackPanel));
    }
}
