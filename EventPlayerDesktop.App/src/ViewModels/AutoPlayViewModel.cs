/*
 * The panel's commands forward to the engine, and Refresh then copies the engine's state back into
 * the bindable flags, so each command ends with a Refresh call. The Tracks collection is the
 * source of truth for the list. Each change to it, to a track's range, or to loop, shuffle or
 * crossfade is written back through Save. While a run is active, the same changes are also pushed
 * into the engine's queue. The constructor restores the saved state, and _loading stops the
 * restore from writing the file again halfway through.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Playback;

namespace EventPlayerDesktop.App.ViewModels;

/// <summary>
/// The auto-play queue and transport: wraps Core's <see cref="AutoPlayEngine"/> (decks 1 and 2,
/// crossfading), keeps the list in <c>auto-play.json</c> through <see cref="AutoPlayStore"/>, and
/// feeds the panel's spectrum and pause blink. Playing is premium: <see cref="CanPlay"/> gates it
/// and <see cref="Blocked"/> is called when it refuses.
/// </summary>
public partial class AutoPlayViewModel : ObservableObject, IDisposable
{
    private readonly AutoPlayEngine _engine;
    private readonly IDeck[] _decks;
    private readonly string _statePath;
    /// <summary>
    /// 32 bands and a 1024-sample window; these must match the 32-entry spectrumBands default and
    /// the length of _spectrumSamples.
    /// </summary>
    private readonly SpectrumAnalyzer _analyzer = new(32, 1024);
    private readonly float[] _spectrumSamples = new float[1024];
    /// <summary>
    /// This clock is never reset; Refresh reads only its elapsed time to derive the blink phase.
    /// </summary>
    private readonly Stopwatch _blinkClock = Stopwatch.StartNew();
    /// <summary>
    /// Set only during Load, so adding each restored track or setting loop and shuffle does not
    /// save a partial state.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    private bool loopList;

    [ObservableProperty]
    private bool shuffle;

    [ObservableProperty]
    private bool isEngineRunning;

    [ObservableProperty]
    private bool isPlaying;

    [ObservableProperty]
    private bool isPaused;

    [ObservableProperty]
    private int currentDeckIndex;

    [ObservableProperty]
    private double pauseBlinkOpacity = 1;

    [ObservableProperty]
    private IReadOnlyList<float> spectrumBands = new float[32];

    [ObservableProperty]
    private AutoPlayTrackViewModel? selectedTrack;

    /// <summary>pickAudioFile is accepted as the main window passes it; the panel adds tracks from the library.</summary>
    public AutoPlayViewModel(IDeck primary, IDeck secondary, Func<Task<string?>> pickAudioFile, string statePath)
    {
        _engine = new AutoPlayEngine(primary, secondary);
        _decks = [primary, secondary];
        _statePath = statePath;
        // Subscribed before Load, so restored tracks already raise the HasTracks and count
        // notifications; no run is active yet, so the engine is untouched.
        Tracks.CollectionChanged += OnTracksChanged;
        Load();
    }

    public ObservableCollection<AutoPlayTrackViewModel> Tracks { get; } = [];

    /// <summary>Premium gate for playing; null allows.</summary>
    public Func<bool>? CanPlay { get; set; }

    public Action? Blocked { get; set; }

    /// <summary>Called just before the engine starts a run.</summary>
    public Action? PlaybackStarting { get; set; }

    public double CrossfadeSeconds
    {
        get => _engine.Crossfade.TotalSeconds;
        set
        {
            // A negative crossfade is stored as zero, and each set is saved at once.
            _engine.Crossfade = TimeSpan.FromSeconds(Math.Max(0, value));
            Save();
        }
    }

    public bool HasTracks => Tracks.Count > 0;

    public bool CanClear => Tracks.Count > 0 && !IsEngineRunning;

    public string TrackCountText => LocalizationService.Instance.Format("autoplay_track_count", Tracks.Count);

    /// <summary>
    /// A track with an out point past its in point counts end minus start; otherwise it plays to
    /// the file's end. For example, a 120 s file with start 10 and end 0 counts 110 s, and start 10
    /// with end 40 counts 30 s.
    /// </summary>
    public string TotalDurationText
        => AutoPlayTrackViewModel.FormatMs(Tracks.Sum(t => t.EndSeconds > t.StartSeconds
            ? t.EndSeconds - t.StartSeconds
            : Math.Max(0, t.Duration.TotalSeconds - t.StartSeconds)));

    public void AddPath(string path, double startSeconds = 0, double endSeconds = 0)
        => AddPaths([path], false, startSeconds, endSeconds);

    public void AddPaths(IEnumerable<string> paths, bool replace) => AddPaths(paths, replace, 0, 0);

    private void AddPaths(IEnumerable<string> paths, bool replace, double startSeconds, double endSeconds)
    {
        if (replace)
        {
            // Replacing the list stops a running run before the tracks are cleared.
            if (IsEngineRunning)
                _engine.Stop();
            Tracks.Clear();
        }
        // Paths to missing files are dropped without notice. Each kept track is added separately,
        // so during a run every Add event appends it to the engine queue.
        var added = paths.Where(File.Exists).Select(path => Attach(new AutoPlayTrackViewModel(path, startSeconds, endSeconds))).ToList();
        foreach (var track in added)
            Tracks.Add(track);
    }

    /// <summary>Plays the whole list from its first track (used when a playlist is pushed with "play now").</summary>
    public void PlayListFromStart()
    {
        if (Tracks.Count == 0 || !Allowed())
            return;
        StartEngine(0);
    }

    /// <summary>The in/out range configured for a file, in seconds; null when it has none.</summary>
    public (double Start, double End)? GetConfiguredRange(string path)
        => Tracks.FirstOrDefault(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase)
                && (t.StartSeconds > 0 || t.EndSeconds > 0)) is { } track
            ? (track.StartSeconds, track.EndSeconds)
            : null;

    /// <summary>The deck's own play button pauses or resumes the run that owns it.</summary>
    public void TogglePauseFromDeck()
    {
        if (_engine.State == AutoPlayState.Paused)
            _engine.Resume();
        else
            _engine.Pause();
        Refresh();
    }

    /// <summary>A deck taken over by the user ends the run at once.</summary>
    public void StopFromDeckTakeover()
    {
        _engine.Stop();
        Refresh();
    }

    [RelayCommand]
    private void Play()
    {
        if (Tracks.Count == 0 || !Allowed())
            return;
        // Play acts as a toggle: it resumes when paused, pauses when running, and otherwise starts
        // a new run.
        if (_engine.State == AutoPlayState.Paused)
        {
            _engine.Resume();
        }
        else if (IsEngineRunning)
        {
            _engine.Pause();
        }
        else
        {
            // If the selected track was removed, IndexOf returns -1, and Max turns that into the
            // first track.
            var start = SelectedTrack is { } selected ? Tracks.IndexOf(selected) : 0;
            StartEngine(Math.Max(0, start));
        }
        Refresh();
    }

    [RelayCommand]
    private void Stop()
    {
        _engine.Stop();
        Refresh();
    }

    [RelayCommand]
    private void FadeOut()
    {
        _engine.StopWithFade();
        Refresh();
    }

    [RelayCommand]
    private void Next()
    {
        _engine.Next();
        Refresh();
    }

    [RelayCommand]
    private void Previous()
    {
        _engine.Previous();
        Refresh();
    }

    [RelayCommand]
    private void ToggleLoop() => LoopList = !LoopList;

    [RelayCommand]
    private void ToggleShuffle() => Shuffle = !Shuffle;

    [RelayCommand]
    private void Clear()
    {
        if (IsEngineRunning)
            return;
        Tracks.Clear();
    }

    /// <summary>
    /// ToggleLoop and ToggleShuffle reach the engine and the file only through these change
    /// callbacks.
    /// </summary>
    partial void OnLoopListChanged(bool value)
    {
        _engine.LoopList = value;
        Save();
    }

    partial void OnShuffleChanged(bool value)
    {
        _engine.SetMode(value ? AutoPlayMode.Shuffle : AutoPlayMode.Sequential);
        Save();
    }

    partial void OnIsEngineRunningChanged(bool value) => OnPropertyChanged(nameof(CanClear));

    private bool Allowed()
    {
        // A missing gate allows playing; Blocked is raised only when the gate refuses.
        if (CanPlay?.Invoke() ?? true)
            return true;
        Blocked?.Invoke();
        return false;
    }

    private void StartEngine(int index)
    {
        PlaybackStarting?.Invoke();
        // Loop and mode are applied again here, and the playlist is rebuilt from the current list
        // order for every new run. Index 0 uses Start; any other index uses PlayFromIndex.
        _engine.LoopList = LoopList;
        _engine.SetPlaylist(Tracks.Select(t => t.Track), Shuffle ? AutoPlayMode.Shuffle : AutoPlayMode.Sequential);
        if (index > 0)
            _engine.PlayFromIndex(index);
        else
            _engine.Start();
    }

    /// <summary>Pulls the engine state into the bindable properties; the main window calls it every tick.</summary>
    public void Refresh()
    {
        var state = _engine.State;
        // Crossfading counts as both running and playing; Paused counts as running but not
        // playing.
        IsEngineRunning = state is AutoPlayState.Playing or AutoPlayState.Crossfading or AutoPlayState.Paused;
        IsPlaying = state is AutoPlayState.Playing or AutoPlayState.Crossfading;
        IsPaused = state == AutoPlayState.Paused;
        CurrentDeckIndex = _engine.ActiveDeckIndex;
        var current = IsEngineRunning ? _engine.Current : null;
        // The current row is found by Track reference. When there is none, -1 leaves every row
        // unmarked.
        var currentIndex = current is null ? -1 : Tracks.ToList().FindIndex(t => t.Track == current);
        for (var i = 0; i < Tracks.Count; i++)
            Tracks[i].IsCurrent = i == currentIndex;
        // The opacity switches every 500 ms while paused. For example, 1200 ms gives 1200/500 = 2,
        // and 2 % 2 = 0, so opacity 1; 1700 ms gives 3, so 0.3.
        PauseBlinkOpacity = IsPaused && _blinkClock.ElapsedMilliseconds / 500 % 2 == 1 ? 0.3 : 1;
    }

    /// <summary>
    /// Analyses the active deck's recent samples; the bars are scaled by that deck's side of the
    /// output balance (deck 1 left, deck 2 right), so they follow what is heard.
    /// </summary>
    public void UpdateSpectrum(double balance)
    {
        // The clamp keeps an unexpected deck index inside the two-entry array.
        var deck = _decks[Math.Clamp(CurrentDeckIndex, 0, 1)];
        // When nothing is playing, zero samples are passed to the analyzer; samples are analysed
        // at 48000 Hz.
        var count = IsPlaying ? deck.CopySpectrumSamples(_spectrumSamples, out _) : 0;
        _analyzer.Analyze(_spectrumSamples, count, 48000);
        var gain = CurrentDeckIndex == 0 ? BalanceMath.LeftFactor((float)balance) : BalanceMath.RightFactor((float)balance);
        SpectrumBands = _analyzer.Bars.Select(bar => bar * gain).ToArray();
    }

    private AutoPlayTrackViewModel Attach(AutoPlayTrackViewModel track)
    {
        // Selection is single: only the requesting row stays selected, compared by reference.
        track.SelectRequested = t =>
        {
            foreach (var other in Tracks)
                other.IsSelected = ReferenceEquals(other, t);
            SelectedTrack = t;
        };
        // During a run this jumps to the track in the engine's queue; otherwise it starts a new
        // run at that track's list position.
        track.PlayFromRequested = t =>
        {
            if (!Allowed())
                return;
            if (IsEngineRunning)
                _engine.PlayFrom(t.Track);
            else
                StartEngine(Tracks.IndexOf(t));
            Refresh();
        };
        track.RemoveRequested = t => Tracks.Remove(t);
        track.EditRangeRequested = t => EditingTrack = t;
        // A changed range rebuilds the queue after the current track, so upcoming plays use it.
        // The total is then refreshed and the list saved.
        track.RangeChanged += t =>
        {
            if (IsEngineRunning)
                SyncQueueAfterCurrent();
            OnPropertyChanged(nameof(TotalDurationText));
            Save();
        };
        return track;
    }

    /// <summary>The track whose in/out range is being edited in the panel; null when none.</summary>
    [ObservableProperty]
    private AutoPlayTrackViewModel? editingTrack;

    [RelayCommand]
    private void CloseRangeEditor() => EditingTrack = null;

    private void OnTracksChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasTracks));
        OnPropertyChanged(nameof(CanClear));
        OnPropertyChanged(nameof(TrackCountText));
        OnPropertyChanged(nameof(TotalDurationText));
        if (IsEngineRunning)
        {
            // Appends keep the running queue in list order; other edits rebuild what follows the
            // current track.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                _engine.AddTracks(e.NewItems!.Cast<AutoPlayTrackViewModel>().Select(t => t.Track));
            else
                SyncQueueAfterCurrent();
        }
        Save();
    }

    private void SyncQueueAfterCurrent()
    {
        var current = _engine.Current;
        // When the current track is row 2 of five, rows 3 and 4 become the queue. If it is not
        // found, -1 makes Skip(0) queue the whole list.
        var index = current is null ? -1 : Tracks.ToList().FindIndex(t => t.Track == current);
        _engine.ReplaceQueueKeepCurrent(Tracks.Skip(index + 1).Select(t => t.Track));
    }

    private void Load()
    {
        if (AutoPlayStore.Load(_statePath) is not { } state)
            return;
        _loading = true;
        // Saved entries whose files no longer exist are skipped, so the next save drops them from
        // the file.
        foreach (var saved in state.Tracks.Where(t => File.Exists(t.Path)))
            Tracks.Add(Attach(new AutoPlayTrackViewModel(saved.Path, saved.StartSeconds, saved.EndSeconds)));
        _engine.Crossfade = TimeSpan.FromSeconds(Math.Max(0, state.CrossfadeSeconds));
        LoopList = state.LoopList;
        Shuffle = state.Shuffle;
        _loading = false;
    }

    private void Save()
    {
        if (_loading)
            return;
        try
        {
            // Each save writes a full snapshot of the list, the crossfade and both toggles.
            AutoPlayStore.Save(_statePath, new AutoPlaySavedState(
                Tracks.Select(t => new AutoPlaySavedTrack(t.FilePath, t.StartSeconds, t.EndSeconds)).ToList(),
                _engine.Crossfade.TotalSeconds, LoopList, Shuffle));
        }
        catch
        {
            // the queue still works for this session
        }
    }

    public void Dispose() => _engine.Dispose();
}
