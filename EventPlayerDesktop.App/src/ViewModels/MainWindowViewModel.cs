/*
 * Builds the main window's state at startup and drives it on a timer. The constructor loads saved
 * theme, language, audio, display and session preferences from the local application data folder.
 * It creates the audio engine, falling back to the last audio settings that worked. It builds the
 * decks, auto-play, pads, library, lyrics and account view models, wires their callbacks to each
 * other and to the premium gate, then applies environment-variable hooks and restores the previous
 * session. Refresh is called repeatedly afterwards: it polls every deck, the engine meters,
 * auto-play, pads and lyrics so bound properties stay current.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using EventPlayerDesktop.App.Controls;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Audio.Windows;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Library;
using EventPlayerDesktop.Core.Network;
using EventPlayerDesktop.Core.Playback;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.App.Theme;

namespace EventPlayerDesktop.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    public MainWindowViewModel()
    {
        _themeMode = "Dark";
        _languageMode = "zh-CN";
        Decks = new ObservableCollection<DeckViewModel>();
        AudioChoices = new ObservableCollection<AudioOutputChoice>();
        _api = new ApiClient();
        clockText = DateTime.Now.ToString("HH:mm");
        batteryPercent = 100;
        _lastSystemInfoUpdate = DateTime.MinValue;
        premiumStatusText = "免费版";
        selectedDriverMode = "ASIO";
        AudioDriverModes = new ObservableCollection<string>
        {
            "ASIO",
            "WASAPI Exclusive",
            "WASAPI Shared",
            "MME"
        };
        AudioDevices = new ObservableCollection<AudioOutputChoice>();
        AsioBufferSamples = new ObservableCollection<int> { 64, 128, 256, 512, 1024, 2048 };
        selectedAsioBufferSamples = 256;
        AudioSampleRates = new ObservableCollection<int>(AllSampleRates);
        AudioBufferMilliseconds = new ObservableCollection<int> { 30, 50, 80, 100, 120, 150, 200, 300, 500 };
        selectedSampleRate = 48000;
        selectedBufferMilliseconds = 100;
        audioRoutingStatus = string.Empty;
        AudioRoutes = new ObservableCollection<AudioRouteViewModel>();
        AudioDeviceProfiles = new ObservableCollection<AudioDeviceProfileViewModel>();
        restoreLastSession = LoadRestoreLastSessionPreference();
        hideWindowScrollbars = true;
        legalDocumentTitle = string.Empty;
        legalDocumentBody = string.Empty;
        fadeSeconds = 2;
        balanceAnimationSeconds = 5;
        masterVolume = 0.8;
        outputBalance = 100;
        masterToneLow = 0.5;
        masterToneHigh = 0.5;
        statusText = "Ready";
        spectrumBands = new float[32];
        _digitalVuMeter = new DigitalVuMeter();
        _meterClock = Stopwatch.StartNew();
        AppVersionText = ResolveAppVersionText();
        RightRailTransform = CreateSlideTransform(0);
        RightPanelTransform = CreateSlideTransform(320);
        UpdateState.Changed += OnUpdateStateChanged;
        // The theme set earlier in the constructor is only a fallback; the saved preference
        // replaces it here and is applied at once.
        _themeMode = AppTheme.LoadPreference();
        AppTheme.Apply(_themeMode);
        var languagePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EventPlayerDesktop", "language.txt");
        try
        {
            if (System.IO.File.Exists(languagePath))
            {
                var saved = System.IO.File.ReadAllText(languagePath).Trim();
                // Only these four values are accepted; any other file content leaves the language
                // at the zh-CN default assigned above.
                if (saved is "zh-CN" or "zh-TW" or "en" or "System")
                {
                    _languageMode = saved;
                }
            }
        }
        catch
        {
            // Keep Chinese default when the preference file is unreadable.
        }
        // The language is applied before any localized text is read, such as the
        // audio_restore_lastgood status below.
        Localization.LocalizationService.Instance.SetLanguage(_languageMode);
        Controls.LedStyleService.Load();
        Controls.LedSyncService.Load();
        LedSyncMilliseconds = Controls.LedSyncService.DelayMs;
        _audioPreferencesPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EventPlayerDesktop", "audio-preferences.json");
        _lastGoodAudioPreferencesPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EventPlayerDesktop", "audio-preferences.lastgood.json");
        _deckSet = new AudioDeckSet();
        _sessionStatePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EventPlayerDesktop", "session-state.json");
        _premium = new EventPlayerDesktop.App.Services.PremiumAccess(
            System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EventPlayerDesktop", "trial.txt"));
        HideWindowScrollbars = LoadScrollbarPreference();
        ApplyScrollBarVisibility();
        var audioPrefs = AudioPreferencesStore.Load(_audioPreferencesPath);
        // Devices are grouped by backend in BackendSortOrder's order, then sorted by display name
        // within each backend, ignoring case under the current culture.
        foreach (var choice in AudioDeviceCatalog.GetChoices()
                     .OrderBy(c => BackendSortOrder(c.Backend))
                     .ThenBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            AudioChoices.Add(choice);
        }

        var selection = AudioEngineFactory.Create(audioPrefs, _deckSet);

        // Fallback path: either a saved device is gone or the engine could not apply the requested
        // settings. In that case, the last-good file is tried, but only if it exists and differs
        // from the current preferences. A working fallback replaces the current engine and
        // preferences and is written back as the current preferences. A failing fallback's engine
        // is disposed, so only one engine stays open either way.
        if (AudioPreferencesDevicesMissing(audioPrefs) || !selection.RequestedConfigurationApplied)
        {
            var goodPrefs = System.IO.File.Exists(_lastGoodAudioPreferencesPath)
                ? AudioPreferencesStore.Load(_lastGoodAudioPreferencesPath)
                : null;

            if (goodPrefs is not null && !AudioPreferencesEqual(goodPrefs, audioPrefs))
            {
                var goodSelection = AudioEngineFactory.Create(goodPrefs, _deckSet);

                if (goodSelection.RequestedConfigurationApplied)
                {
                    selection.Engine.Dispose();
                    selection = goodSelection;
                    audioPrefs = goodPrefs;
                    AudioPreferencesStore.Save(_audioPreferencesPath, goodPrefs);
                    StatusText = Localization.LocalizationService.Instance["audio_restore_lastgood"];
                }
                else
                {
                    goodSelection.Engine.Dispose();
                }
            }
        }

        _engine = selection.Engine;
        LogAudioEngineSelection(selection);
        // Saved values outside the offered lists are not used; for example, a saved 44100 would
        // become 48000 if AllSampleRates lacks it. Unknown buffer values likewise become 100 ms or
        // 256 samples.
        SelectedSampleRate = AudioSampleRates.Contains(audioPrefs.SampleRate) ? audioPrefs.SampleRate : 48000;
        SelectedBufferMilliseconds = AudioBufferMilliseconds.Contains(audioPrefs.BufferMilliseconds) ? audioPrefs.BufferMilliseconds : 100;
        SelectedAsioBufferSamples = AsioBufferSamples.Contains(audioPrefs.AsioBufferSamples) ? audioPrefs.AsioBufferSamples : 256;

        if (_engine is AsioMultichannelEngine asioEngine)
        {
            ApplyActualAsioChannels(asioEngine);
        }

        // Routing errors from a routed engine are joined into one line with " | ". The selection
        // note is shown only when a non-routed engine could not apply the requested configuration.
        if (_engine is RoutedAudioEngine routedEngine)
        {
            AudioRoutingStatus = routedEngine.BusErrors.Count == 0
                ? string.Empty
                : string.Join(" | ", routedEngine.BusErrors);
        }
        else if (!selection.RequestedConfigurationApplied && !string.IsNullOrWhiteSpace(selection.Note))
        {
            AudioRoutingStatus = selection.Note;
        }

        // The sliders start from the engine's own values rather than from the defaults set at the
        // top of the constructor.
        MasterVolume = _engine.MasterVolume;
        OutputBalance = _engine.OutputBalance;
        MasterToneLow = _engine.MasterToneLow;
        MasterToneHigh = _engine.MasterToneHigh;
        SelectedDriverMode = ModeOfBackend(audioPrefs.Backend);

        // The driver name reported by an ASIO engine takes precedence over the preference.
        // Otherwise the device comes from the preference field that matches the backend, and
        // WASAPI is the default for any other backend name.
        var actualDevice = (_engine as AsioMultichannelEngine)?.DriverName
            ?? audioPrefs.Backend switch
            {
                "ASIO" => audioPrefs.AsioDriver,
                "MME" => audioPrefs.MmeDevice,
                _ => audioPrefs.WasapiDeviceId
            };

        BuildAudioDevices(actualDevice);
        RebuildAudioRoutes(audioPrefs.Routes);
        _audioRoutesReady = true;
        InitializeAudioAutoSave();
        // The preferences rebuilt from the live UI state are stored as the applied set. They are
        // copied to the last-good file only when the engine accepted the requested configuration,
        // so a failed setup never becomes a future fallback.
        _appliedAudioPreferences = BuildAudioPreferences();

        if (selection.RequestedConfigurationApplied && _appliedAudioPreferences is not null)
        {
            AudioPreferencesStore.Save(_lastGoodAudioPreferencesPath, _appliedAudioPreferences);
        }

        // Route labels are localized, so each one is rebuilt whenever the language changes.
        Localization.LocalizationService.Instance.LanguageChanged += (_, _) =>
        {
            foreach (var route in AudioRoutes)
            {
                route.RefreshLabel();
            }
        };

        // One DeckViewModel is created per engine deck, and each one keeps its engine index.
        // Auto-play uses decks 0 and 1, and pads use pad decks 0 and 1.
        for (var i = 0; i < _deckSet.Decks.Length; i++)
        {
            Decks.Add(new DeckViewModel(_deckSet.Decks[i], i, PickAudioFileAsync));
        }

        AutoPlay = new AutoPlayViewModel(
            _deckSet.Decks[0],
            _deckSet.Decks[1],
            PickAudioFileAsync,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EventPlayerDesktop", "auto-play.json"));
        Pads = new PadsViewModel(
            _deckSet.PadDecks[0],
            _deckSet.PadDecks[1],
            PickAudioFileAsync,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EventPlayerDesktop", "pads.json"));
        Pads.OpenSettings = _ => OpenPadSettings();
        Pads.Bank1.FadeSeconds = FadeSeconds;
        Pads.Bank2.FadeSeconds = FadeSeconds;
        AutoPlay.CrossfadeSeconds = FadeSeconds;
        FadeSeconds = LoadNumberPreference("fade-seconds.txt", FadeSeconds);
        BalanceAnimationSeconds = LoadNumberPreference("balance-animation-seconds.txt", BalanceAnimationSeconds);
        Premium = new PremiumViewModel(_api, OpenLoginForPurchase, OpenPurchaseWebsite);
        SoundEffectLabels.Changed += Pads.RefreshLabels;
        _ = SoundEffectLabels.InitializeAsync(_api);
        foreach (var deck in Decks)
        {
            // These delegates read auto-play state when they are called, not when they are
            // assigned, so each deck always sees the current engine state.
            deck.IsAutoPlayActive = () => AutoPlay.IsEngineRunning;
            deck.IsAutoPlayCurrent = () => AutoPlay.IsEngineRunning && AutoPlay.CurrentDeckIndex == deck.Index;
            deck.ToggleAutoPlayPause = AutoPlay.TogglePauseFromDeck;
            deck.RequestAutoPlayTakeover = RequestDeckTakeover;
            deck.ImportBlocked = () => IsImportBlockedDialogOpen = true;
            deck.AutoPlayRangeLookup = path => AutoPlay.GetConfiguredRange(path);
        }

        // Each auto-play start resets the output balance to 100, the centre of the 0–200 range
        // clamped in RestoreSessionState.
        AutoPlay.PlaybackStarting = () =>
        {
            OutputBalance = 100;
        };
        AutoPlay.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(AutoPlayViewModel.IsEngineRunning) or nameof(AutoPlayViewModel.IsPlaying))
            {
                OnPropertyChanged(nameof(IsAutoPlayMiniVisible));
            }
        };
        IsPadSettingsOpen = Environment.GetEnvironmentVariable("EP_PAD_SETTINGS_OPEN") == "1";
        var playlistPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EventPlayerDesktop", "library.db");
        var repository = new PlaylistRepository(playlistPath);
        repository.Initialize();

        // Demo seeding happens only when EP_SEED_PLAYLIST is 1 and the library has no playlists;
        // listed files that do not exist are skipped.
        if (Environment.GetEnvironmentVariable("EP_SEED_PLAYLIST") == "1" && repository.GetPlaylists().Count == 0)
        {
            var playlistId = repository.CreatePlaylist("Demo Set");

            foreach (var path in new[] { @"D:\Claude\output\demo-wave.wav", @"D:\Claude\output\demo-tone-long.wav" })
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                var filename = Path.GetFileNameWithoutExtension(path);
                repository.AddTrack(playlistId, new LibraryTrack(path, path, filename));
            }
        }

        Library = new LibraryViewModel(
            repository,
            PickXmlFileAsync,
            PickFolderAsync,
            PickImageFileAsync)
        {
            PickAudioFiles = () => AudioFilesPicker?.Invoke()
                ?? Task.FromResult<IReadOnlyList<string>>([])
        };
        Library.AddToAutoPlayConfirmed = (tracks, replace, playNow) =>
        {
            AutoPlay.AddPaths(tracks.Select(track => track.FilePath), replace);
            OpenAutoPlayPanel();

            if (playNow)
            {
                AutoPlay.PlayListFromStart();
            }

            StatusText = $"已添加到自动播放列表：{tracks.Count} 首";
        };
        // Loading a track into a deck is refused while auto-play is running; the import-blocked
        // dialog opens instead.
        Library.TrackActivated = track =>
        {
            if (AutoPlay.IsEngineRunning)
            {
                IsImportBlockedDialogOpen = true;
                return;
            }

            Decks[0].LoadFile(track.FilePath, applyAutoPlay: true);
        };
        Library.TrackLoadToDeckRequested = (track, deckIndex) =>
        {
            if (AutoPlay.IsEngineRunning)
            {
                IsImportBlockedDialogOpen = true;
                return;
            }

            // A deck index outside the current deck list is ignored without any status message.
            if (deckIndex < 0 || deckIndex >= Decks.Count)
            {
                return;
            }

            Decks[deckIndex].LoadFile(track.FilePath, applyAutoPlay: true);
            StatusText = $"已导入到 T{deckIndex + 1}";
        };
        Library.AddTrackToAutoPlayRequested = track =>
        {
            AutoPlay.AddPath(track.FilePath);
            OpenAutoPlayPanel();
            StatusText = $"已添加到自动播放列表：{track.Title}";
        };
        Library.TrackDetailRequested = ShowTrackDetail;
        Library.TrackRemovedFromPlaylist = OnTrackRemovedFromPlaylist;
        Library.OpenAutoPlayPanel = OpenAutoPlayPanel;
        Library.OpenLyricsPanel = OpenLyricsPanel;

        Lyrics = new LyricsViewModel(PickLyricsFileAsync);
        Account = new AccountViewModel(
            _api,
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EventPlayerDesktop", "session.json"));
        // Login and payment changes refresh the premium status. A successful login closes the
        // account panel, and a registration-success state reopens it.
        Account.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(AccountViewModel.IsPaid) or nameof(AccountViewModel.IsLoggedIn))
            {
                UpdatePremiumStatus();
                if (args.PropertyName == nameof(AccountViewModel.IsLoggedIn) && Account.IsLoggedIn)
                {
                    IsAccountPanelOpen = false;
                }
            }
            if (args.PropertyName == nameof(AccountViewModel.IsRegistrationSuccessOpen) && Account.IsRegistrationSuccessOpen)
            {
                IsAccountPanelOpen = true;
            }
        };
        UpdatePremiumStatus();
        foreach (var deck in Decks)
        {
            // Premium checks run at call time through IsPremiumUnlocked, so unlocking takes effect
            // without rewiring. Blocked actions go to PromptPremium.
            deck.CanUseLoop = () => IsPremiumUnlocked;
            deck.LoopBlocked = PromptPremium;
        }
        Pads.CanTrigger = () => IsPremiumUnlocked;
        Pads.Blocked = PromptPremium;
        AutoPlay.CanPlay = () => IsPremiumUnlocked;
        AutoPlay.Blocked = PromptPremium;
        // These EP_ variables open panels at startup when set to 1; any other value leaves the
        // panel closed.
        IsAutoPlayPanelOpen = Environment.GetEnvironmentVariable("EP_AUTOPLAY_OPEN") == "1";
        IsSettingsPanelOpen = Environment.GetEnvironmentVariable("EP_SETTINGS_OPEN") == "1";
        IsLyricsPanelOpen = Environment.GetEnvironmentVariable("EP_LYRICS_OPEN") == "1";
        IsAccountPanelOpen = Environment.GetEnvironmentVariable("EP_ACCOUNT_OPEN") == "1";
        IsAboutPanelOpen = Environment.GetEnvironmentVariable("EP_ABOUT_OPEN") == "1";

        var lyricsFile = Environment.GetEnvironmentVariable("EP_LYRICS_FILE");

        if (!string.IsNullOrWhiteSpace(lyricsFile) && File.Exists(lyricsFile))
        {
            Lyrics.LoadLrc(lyricsFile);
        }

        var xmlPath = Environment.GetEnvironmentVariable("EP_ITUNES_XML");

        if (!string.IsNullOrWhiteSpace(xmlPath) && File.Exists(xmlPath))
        {
            // A broken XML file named by EP_ITUNES_XML is ignored so it cannot stop startup.
            try
            {
                Library.LoadItunes(xmlPath);
            }
            catch
            {
                // Diagnostic environment hook should not affect normal startup.
            }
        }

        var padFiles = Environment.GetEnvironmentVariable("EP_PAD_FILES");

        // EP_PAD_FILES is a semicolon-separated list of id=path entries. For "P1-5=C:\a.wav", the
        // separator is at index 4 and the id is "P1-5". Because id[1] is '1' the bank is 0, and
        // "5" parsed from id[3..] is the pad. Entries with no '=', an empty id or path, a missing
        // file, an id not starting with 'P', or a non-numeric tail are skipped.
        if (!string.IsNullOrWhiteSpace(padFiles))
        {
            foreach (var assignment in padFiles.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separator = assignment.IndexOf('=');

                // A separator of -1 means no '=' was found, 0 means an empty id, and Length-1
                // means an empty path.
                if (separator <= 0 || separator == assignment.Length - 1)
                {
                    continue;
                }

                var id = assignment[..separator];
                var path = assignment[(separator + 1)..];

                if (!File.Exists(path) || !id.StartsWith('P') || id.Length < 3)
                {
                    continue;
                }

                // Any character other than '1' in the second position selects bank 1.
                var bank = id[1] == '1' ? 0 : 1;

                if (int.TryParse(id[3..], out var pad))
                {
                    Pads.AssignAndTrigger(bank, pad, path);
                }
            }
        }

        var autoPaths = Environment.GetEnvironmentVariable("EP_AUTOPLAY_TRACKS");

        if (!string.IsNullOrWhiteSpace(autoPaths))
        {
            foreach (var path in autoPaths.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (File.Exists(path))
                {
                    AutoPlay.AddPath(path);
                }
            }

            // Playback starts only when EP_AUTOPLAY_PLAY is 1 and the auto-play list is not empty.
            if (Environment.GetEnvironmentVariable("EP_AUTOPLAY_PLAY") == "1" && AutoPlay.Tracks.Count > 0)
            {
                AutoPlay.PlayCommand.Execute(null);
            }
        }

        StatusText = selection.Note ?? "Ready";

        // The session is restored before the EP_DESK_MODE override, so an override wins over the
        // saved desk mode.
        if (Environment.GetEnvironmentVariable("EP_NO_RESTORE") != "1")
        {
            RestoreSessionState();
        }

        var deskOverride = Environment.GetEnvironmentVariable("EP_DESK_MODE");

        DeskMode = deskOverride switch
        {
            "2T" or "TwoTrack" => DeskMode.TwoTrack,
            "2T+2P" or "TwoTrackTwoPads" => DeskMode.TwoTrackTwoPads,
            "4T" or "FourTrack" => DeskMode.FourTrack,
            _ => DeskMode
        };

        var demoWav = Environment.GetEnvironmentVariable("EP_DEMO_WAV");

        if (!string.IsNullOrWhiteSpace(demoWav) && File.Exists(demoWav) && Decks.Count > 0)
        {
            // A demo file loaded through EP_DEMO_WAV turns off session saving, so the demo deck
            // state never overwrites the saved session.
            _skipSessionSave = true;
            Decks[0].LoadFile(demoWav, applyAutoPlay: true);
            Decks[0].Start();

            if (Environment.GetEnvironmentVariable("EP_DEMO_LOOP") == "1")
            {
                // With EP_DEMO_LOOP set to 1, the demo deck also loops from 2 s to 8 s.
                Decks[0].SetLoopRange(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(8));
            }
        }

        // This check runs last, so a free account ends in TwoTrack whatever the session or
        // environment asked for.
        if (!IsPremiumUnlocked && DeskMode != DeskMode.TwoTrack)
        {
            DeskMode = DeskMode.TwoTrack;
            StatusText = "免费版仅开放 2T；4T/2T+2P/打击垫/自动播放/A-B 需要 Pro";
        }

        if (Environment.GetEnvironmentVariable("EP_TRACK_DETAIL") == "1" && Library.Tracks.Count > 0)
        {
            ShowTrackDetail(Library.Tracks[0]);
        }
    }

    /// <summary>
    /// Restores the previous session only when the user preference allows it and a saved state can
    /// be loaded. A desk mode name that does not parse keeps the current mode.
    /// </summary>
    private void RestoreSessionState()
    {
        if (!RestoreLastSession)
        {
            return;
        }

        var state = SessionStateStore.Load(_sessionStatePath);

        if (state is null)
        {
            return;
        }

        if (Enum.TryParse<DeskMode>(state.DeskMode, out var mode))
        {
            DeskMode = mode;
        }

        // Saved values are clamped: volume to 0–1 and balance to 0–200. A saved 1.4 volume becomes
        // 1.
        MasterVolume = Math.Clamp(state.MasterVolume, 0, 1);
        OutputBalance = Math.Clamp(state.Balance, 0, 200);

        // Decks are paired by index up to the shorter of the two lists, so extra saved or extra
        // current decks are left alone.
        for (var i = 0; i < Decks.Count && i < state.Decks.Count; i++)
        {
            var persisted = state.Decks[i];
            Decks[i].RestoreSession(
                persisted.FilePath,
                persisted.Volume,
                persisted.ToneLow,
                persisted.ToneHigh,
                persisted.PositionSeconds);
        }

        Library.RestoreSelectedNode(state.SelectedNodePath);

        StatusText = "Last session restored";
    }

    /// <summary>
    /// Writes desk mode, master levels, each deck's file, levels and position, and the library
    /// selection to the session file. Any exception is swallowed.
    /// </summary>
    private void SaveSessionState()
    {
        if (_skipSessionSave)
        {
            return;
        }

        try
        {
            var selectedNodePath = Library.GetSelectedNodePath();

            // With nothing selected in the library, the previously saved selection is kept instead
            // of being erased. If there is no saved file, an empty selection is written.
            if (selectedNodePath.Count == 0)
            {
                selectedNodePath = SessionStateStore.Load(_sessionStatePath)?.SelectedNodePath
                    ?? Array.Empty<LibraryNodeSessionState>();
            }

            SessionStateStore.Save(
                _sessionStatePath,
                new AppSessionState(
                    DeskMode.ToString(),
                    MasterVolume,
                    OutputBalance,
                    Decks.Select(d => new DeckSessionState(d.SessionFilePath, d.Volume, d.ToneLow, d.ToneHigh, d.PositionSeconds)).ToList(),
                    DateTime.Now,
                    selectedNodePath));
        }
        catch
        {
            // Exit save is a convenience, not a hard requirement.
        }
    }

    public void Refresh()
    {
        ClockText = DateTime.Now.ToString("HH:mm");

        // Battery, charging and signal are queried at most once every 2 s, even when Refresh runs
        // more often.
        if ((DateTime.Now - _lastSystemInfoUpdate).TotalSeconds >= 2)
        {
            var info = SystemInfoService.Query();
            BatteryPercent = info.BatteryPercent;
            IsCharging = info.IsCharging;
            SignalLevel = info.SignalLevel;
            _lastSystemInfoUpdate = DateTime.Now;
        }

        foreach (var deck in Decks)
        {
            deck.Refresh();
            deck.ApplyAutoPlayRangeIfNeeded();
        }

        var peak = _engine.MasterPeakLevel;
        // Peaks fall by a factor of 0.82 per call unless a higher new peak arrives. For example,
        // 1.0 followed by silence reads 0.82, then about 0.67, then about 0.55.
        MasterPeakLevel = Math.Max(peak, MasterPeakLevel * 0.82);
        var leftPeak = _engine.MasterLeftPeakLevel;
        var rightPeak = _engine.MasterRightPeakLevel;
        MasterLeftPeakLevel = Math.Max(leftPeak, MasterLeftPeakLevel * 0.82);
        MasterRightPeakLevel = Math.Max(rightPeak, MasterRightPeakLevel * 0.82);
        MasterLeftRmsLevel = _engine.MasterLeftRmsLevel;
        MasterRightRmsLevel = _engine.MasterRightRmsLevel;
        // The stopwatch measures the time since the previous call, so the VU meter's ballistics
        // follow real time rather than the call rate.
        var elapsedMs = _meterClock.Elapsed.TotalMilliseconds;
        _meterClock.Restart();
        // The VU display is scaled by master volume relative to 0.8. At 0.8 the gain is 1, at 0.4
        // it is 0.5, and at 1.0 it is 1.25, capped at 1.25.
        var meterGain = Math.Clamp(_engine.MasterVolume / 0.8, 0d, 1.25d);

        var digitalFrame = _digitalVuMeter.Update(
            (float)MasterLeftRmsLevel,
            (float)MasterRightRmsLevel,
            leftPeak,
            rightPeak,
            elapsedMs);

        MasterLeftVuLevel = Math.Clamp(digitalFrame.Left.VuLevel * meterGain, 0d, 1d);
        MasterRightVuLevel = Math.Clamp(digitalFrame.Right.VuLevel * meterGain, 0d, 1d);
        MasterLeftPeakHold = Math.Clamp(digitalFrame.Left.PeakHoldLevel * meterGain, 0d, 1d);
        MasterRightPeakHold = Math.Clamp(digitalFrame.Right.PeakHoldLevel * meterGain, 0d, 1d);
        MasterLeftClipping = digitalFrame.Left.Clipping;
        MasterRightClipping = digitalFrame.Right.Clipping;
        MasterClipping = MasterLeftClipping || MasterRightClipping;
        MasterPeakHold = Math.Max(MasterLeftPeakHold, MasterRightPeakHold);

        // A master peak of 0.98 or higher holds MasterClipping true for 1.2 s after the last such
        // peak, and it is set from that window here.
        if (peak >= 0.98)
        {
            _clipUntil = DateTime.UtcNow.AddSeconds(1.2);
        }

        MasterClipping = DateTime.UtcNow < _clipUntil;

        MasterRmsLevel = _engine.MasterRmsLevel;
        SpectrumBands = _engine.GetMasterSpectrum(32);
        _previewDeck?.Refresh();
        AutoPlay.Refresh();
        AutoPlay.UpdateSpectrum(OutputBalance);

        Pads.Refresh();

        if (Decks.Count > 0)
        {
            // Lyrics follow the current auto-play deck, with its index clamped into range, while
            // auto-play runs. Otherwise they follow the first playing deck, then the first paused
            // one. With no such deck, lyrics are not updated.
            var syncSource = AutoPlay.IsEngineRunning
                ? Decks[Math.Clamp(AutoPlay.CurrentDeckIndex, 0, Decks.Count - 1)]
                : Decks.FirstOrDefault(deck => deck.IsPlaying) ?? Decks.FirstOrDefault(deck => deck.IsPaused);

            if (syncSource is not null)
            {
                Lyrics.Refresh(
                    syncSource.PositionSeconds,
                    syncSource.Title,
                    syncSource.Subtitle == "Unknown Artist" ? "" : syncSource.Subtitle,
                    syncSource.Cover);
            }
        }
    }

    /// <summary>
    /// Returns null when no picker delegate has been assigned, which callers treat as a cancelled
    /// pick.
    /// </summary>
    private async Task<string?> PickAudioFileAsync()
        => FilePicker is null ? null : await FilePicker();

    private async Task<string?> PickXmlFileAsync()
        => XmlFilePicker is null ? null : await XmlFilePicker();
}
