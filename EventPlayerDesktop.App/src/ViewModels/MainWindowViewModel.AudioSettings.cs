/*
 * Manages the audio-output settings for the main window. It turns the chosen driver mode into a
 * backend key and fills the device, sample-rate and per-slot route lists from the shared
 * AudioChoices list. Any relevant setting change is debounced into an automatic save through a 450
 * ms dispatcher timer. Applying first builds an AudioPreferences record from the UI: if the live
 * ASIO engine already uses the same driver and sample rate, only its routes are swapped; otherwise
 * the engine is stopped, disposed and rebuilt, and the previously applied preferences are restored
 * when the new configuration is not applied. MarkAudioSettingsDirty does nothing until
 * InitializeAudioAutoSave has created the timer. The output-balance tweener and the auto-play
 * panel toggle also live here.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Audio.Windows;
using EventPlayerDesktop.Core.Audio;

namespace EventPlayerDesktop.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns null when no picker delegate has been assigned, so callers see a missing picker the
    /// same way as a cancelled dialog; the folder and image pickers below follow the same pattern.
    /// </summary>
    private async Task<string?> PickLyricsFileAsync()
    {
        return LyricsFilePicker is null ? null : await LyricsFilePicker();
    }

    private async Task<string?> PickFolderAsync()
    {
        return FolderPicker is null ? null : await FolderPicker();
    }

    private async Task<string?> PickImageFileAsync()
    {
        return ImageFilePicker is null ? null : await ImageFilePicker();
    }

    /// <summary>
    /// Ranks backends with ASIO first. The key is compared upper-cased, so "asio" also ranks 0, and
    /// any unknown name ranks last at 4.
    /// </summary>
    private static int BackendSortOrder(string backend) => backend.ToUpperInvariant() switch
    {
        "ASIO" => 0,
        "WASAPI_EXCLUSIVE" => 1,
        "WASAPI_SHARED" => 2,
        "MME" => 3,
        _ => 4
    };

    /// <summary>
    /// Maps the display mode text to a backend key by exact, case-sensitive match. Anything
    /// unrecognised, including a differently cased label, becomes "ASIO".
    /// </summary>
    private static string BackendForMode(string mode) => mode switch
    {
        "WASAPI Exclusive" => "WASAPI_EXCLUSIVE",
        "WASAPI Shared" => "WASAPI_SHARED",
        "MME" => "MME",
        _ => "ASIO"
    };

    /// <summary>
    /// Inverse of BackendForMode, but it ignores the case of the key: "wasapi_shared" gives "WASAPI
    /// Shared", and an unknown key gives "ASIO".
    /// </summary>
    private static string ModeOfBackend(string backend) => backend.ToUpperInvariant() switch
    {
        "WASAPI_EXCLUSIVE" => "WASAPI Exclusive",
        "WASAPI_SHARED" => "WASAPI Shared",
        "MME" => "MME",
        _ => "ASIO"
    };

    /// <summary>
    /// Rebuilds the visible device list for the current driver mode. It then reselects preferredId
    /// if that id is present, otherwise the first device, and leaves the selection null when the
    /// list is empty.
    /// </summary>
    private void BuildAudioDevices(string preferredId)
    {
        var backend = BackendForMode(SelectedDriverMode);
        // Available devices come before unavailable ones, because true sorts first under
        // descending order. Within each group, devices are ordered by display name ignoring case.
        var visible = AudioChoices
            .Where(c => string.Equals(c.Backend, backend, StringComparison.OrdinalIgnoreCase))
            // Keep the first entry per id so the visible list stays deterministic.
            .GroupBy(c => c.Id)
            .Select(g => g.First())
            .OrderByDescending(c => c.IsAvailable)
            .ThenBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        AudioDevices.Clear();
        foreach (var choice in visible) AudioDevices.Add(choice);
        // The preferred id is matched ordinally, so an id that differs only in case falls through
        // to the first device.
        SelectedAudioChoice = AudioDevices.FirstOrDefault(d => string.Equals(d.Id, preferredId, StringComparison.Ordinal))
                              ?? AudioDevices.FirstOrDefault();
    }

    /// <summary>
    /// Uses the selected device's reported rates when it lists any, otherwise the full
    /// AllSampleRates set.
    /// </summary>
    private void RefreshSampleRateChoices()
    {
        var supported = SelectedAudioChoice?.SupportedSampleRates;
        var rates = supported is { Count: > 0 } ? supported.ToArray() : AllSampleRates;

        // The bound collection is rebuilt only when its contents actually differ, so switching
        // between devices with identical rates causes no clear-and-refill.
        if (!AudioSampleRates.SequenceEqual(rates))
        {
            AudioSampleRates.Clear();
            foreach (var r in rates) AudioSampleRates.Add(r);
        }

        // Keeps the current rate if it is still offered, else prefers 48000, else takes the first
        // entry. For example, offered rates {44100, 96000} with 48000 selected give 44100.
        var target = AudioSampleRates.Contains(SelectedSampleRate)
            ? SelectedSampleRate
            : (AudioSampleRates.Contains(48000) ? 48000 : AudioSampleRates[0]);
        SelectedSampleRate = target;
        // Assigning null before the target guarantees a change notification even when the value is
        // unchanged, so a property setter that skips equal values still re-syncs the bound
        // selector.
        SelectedSampleRateItem = null;
        SelectedSampleRateItem = target;
    }

    /// <summary>
    /// Replaces the ASIO choice whose id matches the open driver with a copy carrying the engine's
    /// real output-channel count. The record is immutable, so the `with` copy is written back by
    /// index. Only the first match is updated.
    /// </summary>
    private void ApplyActualAsioChannels(AsioMultichannelEngine engine)
    {
        for (var i = 0; i < AudioChoices.Count; i++)
        {
            var choice = AudioChoices[i];
            if (string.Equals(choice.Backend, "ASIO", StringComparison.OrdinalIgnoreCase)
                && string.Equals(choice.Id, engine.DriverName, StringComparison.Ordinal))
            {
                AudioChoices[i] = choice with { OutputChannels = engine.OutputChannelCount };
                return;
            }
        }
    }

    /// <summary>
    /// WriteAllText overwrites the file, so the log always holds a single line for the latest
    /// selection. Any IO failure, such as a missing folder, is swallowed so that writing the log
    /// cannot break engine selection.
    /// </summary>
    private void LogAudioEngineSelection(AudioEngineSelection selection)
    {
        try
        {
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EventPlayerDesktop", "audio-engine.log");
            File.WriteAllText(logPath,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} version={AppVersionText} " +
                $"backend={_engine.BackendName} output={_engine.OutputDeviceName} " +
                $"note={selection.Note}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// ASIO and WASAPI Exclusive route every slot to the single selected device; other modes offer
    /// every visible device to each slot.
    /// </summary>
    private void RebuildAudioRoutes(IReadOnlyList<AudioSlotRoute>? savedRoutes)
    {
        var devices = (IsAsioMode || SelectedDriverMode == "WASAPI Exclusive") && SelectedAudioChoice is not null
            ? [SelectedAudioChoice]
            : AudioDevices.ToList();

        AudioRoutes.Clear();
        // Six fixed slots are always created in this order. Saved routes are matched to slots by
        // name, ignoring case.
        foreach (var slot in new[] { "T1", "T2", "T3", "T4", "Pads", "Preview" })
        {
            var saved = savedRoutes?.FirstOrDefault(r => string.Equals(r.Slot, slot, StringComparison.OrdinalIgnoreCase));
            // When a slot has no saved route, or its saved device id is not among the offered
            // devices, the slot falls back to the selected device. Its channels then default to 1
            // and 2.
            var device = devices.FirstOrDefault(d => string.Equals(d.Id, saved?.DeviceId, StringComparison.Ordinal))
                         ?? SelectedAudioChoice;

            AudioRoutes.Add(new AudioRouteViewModel(
                slot,
                devices,
                device,
                saved?.EffectiveLeftChannel ?? 1,
                saved?.EffectiveRightChannel ?? 2));
        }

        // Runs after the routes are rebuilt because the newly created route view models carry no
        // theme until this pass.
        ApplyRouteTheme();
    }

    /// <summary>Picks Routing tinted panel + live scope background colours from the active Avalonia theme.</summary>
    private void ApplyRouteTheme()
    {
        var requested = Avalonia.Application.Current?.RequestedThemeVariant;
        // Counts as dark when the app explicitly requests Dark, or when it requests nothing or
        // Default and the resolved variant is Dark.
        var dark = requested == Avalonia.Styling.ThemeVariant.Dark
                   || ((requested is null || requested == Avalonia.Styling.ThemeVariant.Default)
                       && Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark);
        // Stays null in the light theme, and also when the EpBackgroundBrush resource is missing
        // or is not a brush.
        IBrush? scope = null;
        if (dark)
        {
            var app = Avalonia.Application.Current;
            if (app is not null
                && app.TryFindResource("EpBackgroundBrush", out var bg)
                && bg is IBrush b)
                scope = b;
        }
        foreach (var route in AudioRoutes)
            route.ApplyTheme(dark, scope);
    }

    /// <summary>
    /// Sets the ready flag and creates the debounce timer, then subscribes to the view model, both
    /// collections and every item already in them. Items added later are hooked by the collection
    /// handlers.
    /// </summary>
    private void InitializeAudioAutoSave()
    {
        _audioAutoSaveReady = true;
        _audioSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        // The tick stops the timer, so each burst of changes produces exactly one save, and that
        // save does not touch the status text.
        _audioSaveTimer.Tick += (_, _) =>
        {
            _audioSaveTimer.Stop();
            SaveAudioSettings(updateStatus: false);
        };

        PropertyChanged += OnAudioSettingPropertyChanged;
        AudioRoutes.CollectionChanged += OnAudioRoutesChanged;
        AudioDeviceProfiles.CollectionChanged += OnAudioDeviceProfilesChanged;
        foreach (var route in AudioRoutes) route.PropertyChanged += OnAudioRoutePropertyChanged;
        foreach (var profile in AudioDeviceProfiles) profile.PropertyChanged += OnAudioDeviceProfilePropertyChanged;
    }

    private void OnAudioSettingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four properties schedule a save; other property changes on the view model are
        // ignored here.
        if (e.PropertyName is nameof(SelectedAudioChoice) or nameof(SelectedSampleRate)
            or nameof(SelectedBufferMilliseconds) or nameof(SelectedAsioBufferSamples))
            MarkAudioSettingsDirty();
    }

    /// <summary>
    /// Moves the per-item handler from removed routes to added ones. Any collection change,
    /// including the Clear and Add calls in RebuildAudioRoutes, restarts the save timer.
    /// </summary>
    private void OnAudioRoutesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (AudioRouteViewModel route in e.OldItems)
                route.PropertyChanged -= OnAudioRoutePropertyChanged;
        if (e.NewItems != null)
            foreach (AudioRouteViewModel route in e.NewItems)
                route.PropertyChanged += OnAudioRoutePropertyChanged;
        MarkAudioSettingsDirty();
    }

    private void OnAudioDeviceProfilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (AudioDeviceProfileViewModel profile in e.OldItems)
                profile.PropertyChanged -= OnAudioDeviceProfilePropertyChanged;
        if (e.NewItems != null)
            foreach (AudioDeviceProfileViewModel profile in e.NewItems)
                profile.PropertyChanged += OnAudioDeviceProfilePropertyChanged;
        MarkAudioSettingsDirty();
    }

    /// <summary>
    /// Device or channel edits on a route schedule a save. Changing the Preview slot's device also
    /// disposes and clears the cached preview output and deck.
    /// </summary>
    private void OnAudioRoutePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AudioRouteViewModel.SelectedDevice)
            or nameof(AudioRouteViewModel.SelectedLeftChannel)
            or nameof(AudioRouteViewModel.SelectedRightChannel))
        {
            if (e.PropertyName == nameof(AudioRouteViewModel.SelectedDevice) && sender is AudioRouteViewModel r &&
                string.Equals(r.Slot, "Preview", StringComparison.OrdinalIgnoreCase))
            {
                _previewAudio?.Dispose();
                _previewAudio = null;
                _previewDeck = null;
            }
            MarkAudioSettingsDirty();
        }
    }

    private void OnAudioDeviceProfilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AudioDeviceProfileViewModel.SelectedSampleRate)
            or nameof(AudioDeviceProfileViewModel.SelectedBufferMilliseconds))
            MarkAudioSettingsDirty();
    }

    /// <summary>
    /// Stop followed by Start restarts the 450 ms interval, so the save fires 450 ms after the last
    /// change in a burst. Before InitializeAudioAutoSave has run, this does nothing.
    /// </summary>
    private void MarkAudioSettingsDirty()
    {
        if (!_audioAutoSaveReady || _audioSaveTimer is null)
            return;
        _audioSaveTimer.Stop();
        _audioSaveTimer.Start();
    }

    /// <summary>
    /// Closing without applying still persists the current UI selection but leaves the running
    /// engine untouched.
    /// </summary>
    [RelayCommand]
    private void CancelAudioSettingsApply()
    {
        SaveAudioSettings(updateStatus: false);
        IsAudioApplyConfirmOpen = false;
        IsSettingsPanelOpen = false;
    }

    /// <summary>Apply the current UI selection.</summary>
    [RelayCommand]
    private void ConfirmAudioSettingsApply()
    {
        // With no selected device there is nothing to build, so both panels close and nothing is
        // saved or applied.
        var preferences = BuildAudioPreferences();
        if (preferences is null)
        {
            IsAudioApplyConfirmOpen = false;
            IsSettingsPanelOpen = false;
            return;
        }

        // An unusable ASIO driver keeps the settings panel open and shows a not-connected message;
        // nothing is saved.
        if (!AudioSelectionUsable(preferences))
        {
            IsAudioApplyConfirmOpen = false;
            StatusText = LocalizationService.Instance["audio_device_not_connected"];
            return;
        }

        IsAudioApplyConfirmOpen = false;
        IsSettingsPanelOpen = false;
        // The requested preferences are written before the engine is touched;
        // ApplyAudioPreferencesInProcess rewrites this file with the previous preferences if the
        // rebuild fails.
        AudioPreferencesStore.Save(_audioPreferencesPath, preferences);

        // When the live ASIO engine already uses the same driver and sample rate, only its routes
        // are swapped and no restart happens. The preferences are also recorded as last known
        // good.
        if (_engine is AsioMultichannelEngine live
            && string.Equals(preferences.Backend, "ASIO", StringComparison.OrdinalIgnoreCase)
            && string.Equals(preferences.AsioDriver, live.DriverName, StringComparison.Ordinal)
            && preferences.SampleRate == live.SampleRate)
        {
            live.SetRoutes(preferences.Routes);
            _appliedAudioPreferences = preferences;
            AudioPreferencesStore.Save(_lastGoodAudioPreferencesPath, preferences);
            AudioRoutingStatus = string.Empty;
            StatusText = "输出路由已应用";
            return;
        }

        ApplyAudioPreferencesInProcess(preferences);
    }

    private void ApplyAudioPreferencesInProcess(AudioPreferences preferences)
    {
        // The previously applied preferences are captured before teardown so the failure path can
        // rebuild from them.
        var previous = _appliedAudioPreferences;
        // Failures from Stop and Dispose are ignored so that tearing down a broken engine still
        // reaches the rebuild.
        try { _engine.Stop(); } catch { }
        try { _engine.Dispose(); } catch { }

        AudioEngineSelection selection;
        string? failureDetail;
        try
        {
            selection = AudioEngineFactory.Create(preferences, _deckSet);
        }
        catch (Exception ex)
        {
            // A factory exception becomes a NullAudioEngine selection marked as not applied, which
            // sends it down the fallback path below.
            selection = new AudioEngineSelection(new NullAudioEngine(), Array.Empty<string>(),
                "Audio engine rebuild failed: " + ex.Message, false);
        }

        // On success the new engine receives the current mixer state before it starts and is
        // recorded as last known good.
        if (selection.RequestedConfigurationApplied)
        {
            _engine = selection.Engine;
            ApplyMixerStateToEngine();
            _engine.Start();
            _appliedAudioPreferences = preferences;
            AudioPreferencesStore.Save(_lastGoodAudioPreferencesPath, preferences);
            AudioRoutingStatus = string.Empty;
            StatusText = "音频设置已应用";
            NotifyEngineChanged();
            return;
        }

        // Keep a working engine — never leave the app mute because a sink failed.
        failureDetail = DescribeSelectionFailure(selection);
        selection.Engine.Dispose();
        // Rebuilds from the previous applied preferences, or from the requested ones when nothing
        // had been applied yet.
        var restored = AudioEngineFactory.Create(previous ?? preferences, _deckSet);
        _engine = restored.Engine;
        ApplyMixerStateToEngine();
        _engine.Start();
        // Only when a previous configuration exists are the saved file and the UI rolled back to
        // it.
        if (previous is not null)
        {
            AudioPreferencesStore.Save(_audioPreferencesPath, previous);
            RestoreAudioSettingsUi(previous);
        }

        // The detailed failure text goes to the routing status, while the status bar always shows
        // the generic failure message.
        AudioRoutingStatus = string.IsNullOrWhiteSpace(failureDetail)
            ? LocalizationService.Instance["audio_apply_failed"]
            : failureDetail;
        StatusText = LocalizationService.Instance["audio_apply_failed"];
        NotifyEngineChanged();
    }

    /// <summary>
    /// Bus errors from a routed engine are joined with " | ". Otherwise the selection note is used,
    /// and an empty result makes the caller fall back to the generic message.
    /// </summary>
    private static string DescribeSelectionFailure(AudioEngineSelection selection)
    {
        if (selection.Engine is RoutedAudioEngine routed && routed.BusErrors.Count > 0)
            return string.Join(" | ", routed.BusErrors);
        return selection.Note ?? string.Empty;
    }

    /// <summary>
    /// Order matters here: the mode must be set before BuildAudioDevices, which filters by it, and
    /// the devices must exist before the routes, which offer them.
    /// </summary>
    private void RestoreAudioSettingsUi(AudioPreferences preferences)
    {
        SelectedDriverMode = ModeOfBackend(preferences.Backend);
        // Backend names are matched exactly here, and both WASAPI variants fall to the WASAPI
        // device id.
        var deviceId = preferences.Backend switch
        {
            "ASIO" => preferences.AsioDriver,
            "MME" => preferences.MmeDevice,
            _ => preferences.WasapiDeviceId
        };
        BuildAudioDevices(deviceId);
        RebuildAudioRoutes(preferences.Routes);
        // A saved rate or buffer that is no longer offered leaves the current UI value unchanged.
        if (AudioSampleRates.Contains(preferences.SampleRate))
            SelectedSampleRate = preferences.SampleRate;
        if (AudioBufferMilliseconds.Contains(preferences.BufferMilliseconds))
            SelectedBufferMilliseconds = preferences.BufferMilliseconds;
    }

    /// <summary>
    /// Copies the mixer sliders, converted to float, into the engine so a freshly built engine
    /// starts with the current mix.
    /// </summary>
    private void ApplyMixerStateToEngine()
    {
        _engine.MasterVolume = (float)MasterVolume;
        _engine.OutputBalance = (float)OutputBalance;
        _engine.MasterToneLow = (float)MasterToneLow;
        _engine.MasterToneHigh = (float)MasterToneHigh;
    }

    /// <summary>
    /// Raises change notifications for the backend display properties so the UI picks up the new
    /// engine.
    /// </summary>
    private void NotifyEngineChanged()
    {
        OnPropertyChanged(nameof(BackendText));
        OnPropertyChanged(nameof(ShortBackendText));
        OnPropertyChanged(nameof(BackendShortLabel));
    }

    /// <summary>
    /// Without a selected device nothing is written; the status text is updated only when
    /// updateStatus is true.
    /// </summary>
    private void SaveAudioSettings(bool updateStatus)
    {
        var preferences = BuildAudioPreferences();
        if (preferences is null)
            return;
        AudioPreferencesStore.Save(_audioPreferencesPath, preferences);
        if (updateStatus)
            StatusText = "音频设置已保存";
    }

    /// <summary>
    /// Assemble the audio settings currently selected in the UI. Reused by
    /// <see cref="ConfirmAudioSettingsApply"/> and <see cref="SaveAudioSettings"/> so the two
    /// can never drift apart.
    /// </summary>
    private AudioPreferences? BuildAudioPreferences()
    {
        if (SelectedAudioChoice is null)
            return null;

        var device = SelectedAudioChoice;
        var backend = BackendForMode(SelectedDriverMode);
        // Routes without a device are dropped. Each route is tagged with the mode's backend, not
        // with the device's own backend. The channel arguments are LeftChannel minus one,
        // LeftChannel and RightChannel; for example, channels 3 and 4 are passed as 2, 3 and 4.
        var routes = AudioRoutes.Where(r => r.SelectedDevice is not null).Select(r =>
            new AudioSlotRoute(r.Slot, backend, r.SelectedDevice!.Id,
                r.LeftChannel - 1, r.LeftChannel, r.RightChannel)).ToList();
        // Only the id field matching the backend is filled; the others stay null. These
        // comparisons are exact, and the upper-case keys from BackendForMode satisfy them.
        return new AudioPreferences(
            backend,
            backend == "ASIO" ? device.Id : null,
            backend.StartsWith("WASAPI", StringComparison.OrdinalIgnoreCase) ? device.Id : null,
            SelectedSampleRate,
            SelectedBufferMilliseconds,
            MmeDevice: backend == "MME" ? device.Id : null,
            Routes: routes,
            AsioBufferSamples: SelectedAsioBufferSamples);
    }

    /// <summary>
    /// A backend other than ASIO, or an ASIO selection with an empty driver name, always counts as
    /// usable.
    /// </summary>
    private bool AudioSelectionUsable(AudioPreferences preferences)
    {
        // ASIO: the driver that is already open counts as usable; otherwise ask the catalog.
        if (string.Equals(preferences.Backend, "ASIO", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(preferences.AsioDriver))
        {
            if (_engine is AsioMultichannelEngine live
                && string.Equals(live.DriverName, preferences.AsioDriver, StringComparison.Ordinal))
                return true;
            return AudioDeviceCatalog.IsAsioDriverUsable(preferences.AsioDriver);
        }
        return true;
    }

    private bool AudioPreferencesDevicesMissing(AudioPreferences preferences)
    {
        // The main device is checked when the backend is ASIO or there are no routes. For other
        // backends with routes, only the route devices are checked. An empty id counts as present.
        if (string.Equals(preferences.Backend, "ASIO", StringComparison.OrdinalIgnoreCase)
            || preferences.Routes is not { Count: > 0 })
        {
            var missing = preferences.Backend.ToUpperInvariant() switch
            {
                "ASIO" => !string.IsNullOrWhiteSpace(preferences.AsioDriver)
                    && !IsAudioChoiceAvailable("ASIO", preferences.AsioDriver),
                "MME" => !string.IsNullOrWhiteSpace(preferences.MmeDevice)
                    && !IsAudioChoiceAvailable("MME", preferences.MmeDevice),
                _ => !string.IsNullOrWhiteSpace(preferences.WasapiDeviceId)
                    && !IsAudioChoiceAvailable(preferences.Backend, preferences.WasapiDeviceId)
            };
            if (missing)
                return true;
        }

        // A null route list is treated as empty, and a route with an empty device id is skipped.
        foreach (var route in preferences.Routes ?? Array.Empty<AudioSlotRoute>())
        {
            if (string.IsNullOrWhiteSpace(route.DeviceId))
                continue;
            if (!IsAudioChoiceAvailable(route.Backend, route.DeviceId))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Compares field by field, ignoring AsioBufferSamples. The backend comparison ignores case,
    /// while device ids are compared ordinally.
    /// </summary>
    private static bool AudioPreferencesEqual(AudioPreferences? left, AudioPreferences? right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null) return false;
        return string.Equals(left.Backend, right.Backend, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.AsioDriver, right.AsioDriver, StringComparison.Ordinal)
            && string.Equals(left.WasapiDeviceId, right.WasapiDeviceId, StringComparison.Ordinal)
            && string.Equals(left.MmeDevice, right.MmeDevice, StringComparison.Ordinal)
            && left.SampleRate == right.SampleRate
            && left.BufferMilliseconds == right.BufferMilliseconds
            && RoutesEqual(left.Routes, right.Routes);
    }

    /// <summary>
    /// The comparison is order-sensitive: the same routes in a different order count as unequal. A
    /// null list counts as empty, so null equals an empty list.
    /// </summary>
    private static bool RoutesEqual(IReadOnlyList<AudioSlotRoute> left, IReadOnlyList<AudioSlotRoute> right)
    {
        var a = left ?? Array.Empty<AudioSlotRoute>();
        var b = right ?? Array.Empty<AudioSlotRoute>();
        if (a.Count != b.Count)
            return false;
        for (var i = 0; i < a.Count; i++)
        {
            var x = a[i];
            var y = b[i];
            if (!string.Equals(x.Slot, y.Slot, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(x.Backend, y.Backend, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(x.DeviceId, y.DeviceId, StringComparison.Ordinal)
                || x.EffectiveLeftChannel != y.EffectiveLeftChannel
                || x.EffectiveRightChannel != y.EffectiveRightChannel)
                return false;
        }
        return true;
    }

    [RelayCommand]
    private void OpenAudioControlPanel()
    {
        _engine.ShowControlPanel();
        // The status message depends only on whether the backend name contains "ASIO".
        StatusText = _engine.BackendName.Contains("ASIO", StringComparison.OrdinalIgnoreCase)
            ? "ASIO control panel opened"
            : "当前 WASAPI 后端没有独立控制面板";
    }

    // ---------------------------------------------------------------- balance tweener

    [RelayCommand]
    private void BalanceLeft() => AnimateBalance(0);

    /// <summary>
    /// Balance runs from 0 (left) through 100 (center) to 200 (right). Centering jumps there at
    /// once and cancels any slide in progress.
    /// </summary>
    [RelayCommand]
    private void BalanceCenter()
    {
        CancelBalanceAnimation();
        OutputBalance = 100;
    }

    [RelayCommand]
    private void BalanceRight() => AnimateBalance(200);

    /// <summary>
    /// Smoothly slides <see cref="OutputBalance"/> toward <paramref name="target"/> over
    /// <see cref="BalanceAnimationSeconds"/> seconds. Keeps a reference to the active
    /// cancellation source so the next button click can cancel it, and yields to a
    /// manual slider change as soon as the value diverges from the animated one.
    /// </summary>
    private async void AnimateBalance(double target)
    {
        // Cancels any running slide first so two loops never write OutputBalance at the same time.
        CancelBalanceAnimation();

        var cts = new CancellationTokenSource();
        _balanceAnimation = cts;
        var start = OutputBalance;
        var distance = Math.Abs(target - start);
        // Animation duration scales with distance so a short nudge to center stays brisk
        // while a full LEFT/RIGHT snap still takes the configured few seconds.
        var durationMs = Math.Max(50.0, (distance / 200.0) * BalanceAnimationSeconds * 1000.0);
        var stopwatch = Stopwatch.StartNew();
        var expected = start;

        try
        {
            while (!cts.IsCancellationRequested)
            {
                // expected holds the last value this loop wrote, so a difference of more than 0.5
                // means something else moved the balance.
                if (Math.Abs(OutputBalance - expected) > 0.5)
                    break; // external change (manual drag) — hand control back, don't snap

                // Linear interpolation: halfway through a 1000 ms slide from 100 to 0, t is 0.5
                // and the balance is 50.
                var t = Math.Clamp(stopwatch.Elapsed.TotalMilliseconds / durationMs, 0.0, 1.0);
                expected = start + ((target - start) * t);
                OutputBalance = expected;
                if (t >= 1.0)
                    break;
                // Waits about 16 ms per frame; cancelling the token throws here and ends the loop.
                await Task.Delay(16, cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // superseded by a new command — normal
        }
        finally
        {
            // Clears the field only if it still points at this run, because a newer animation may
            // already have replaced it.
            if (ReferenceEquals(_balanceAnimation, cts))
                _balanceAnimation = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Cancels and disposes the active source and clears the field, so the running loop exits at
    /// its next delay.
    /// </summary>
    private void CancelBalanceAnimation()
    {
        _balanceAnimation?.Cancel();
        _balanceAnimation?.Dispose();
        _balanceAnimation = null;
    }

    [RelayCommand]
    private void ToggleAutoPlayPanel()
    {
        // Toggle: an open panel closes; a closed one opens through OpenAutoPlayPanel.
        if (IsAutoPlayPanelOpen)
        {
            IsAutoPlayPanelOpen = false;
            return;
        }

        OpenAutoPlayPanel();
    }

    private void OpenAutoPlayPanel()
    {
        // Opening auto-play closes the settings, pad, account and lyrics panels.
        IsSettingsPanelOpen = false;
        IsPadSettingsOpen = false;
        IsAccountPanelOpen = false;
        IsAutoPlayPanelOpen = true;
        IsLyricsPanelOpen = false;
    }
}
