/*
 * Connects one audio deck to the UI: commands check the host's AUTO callbacks first, then call the
 * deck, then call Refresh. Refresh copies the deck's track, state, position, meters, waveform and
 * volume into the bindable properties. The bindable properties are outputs, except Volume, the
 * tone knobs and the loop markers, whose change handlers push values back to the deck. Fade-outs
 * share _deckFadeCts and _fadeOutVolume, so any later play, pause, stop, load or fade cancels a
 * pending one and restores its volume. Loop markers belong to the track held in _abTrack, and the
 * meter decay and pause blink rely on Refresh being called repeatedly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.Core.Audio;

namespace EventPlayerDesktop.App.ViewModels;

public sealed partial class DeckViewModel : ObservableObject
{
    /// <summary>
    /// The deck is the source of truth: commands act on it and Refresh reads everything back from
    /// it.
    /// </summary>
    private readonly IDeck _deck;
    /// <summary>
    /// A null or whitespace result means no file was picked, and LoadAsync then does nothing.
    /// </summary>
    private readonly Func<Task<string?>> _pickAudioFile;
    /// <summary>
    /// The last logged "state|stopped" pair, so Refresh writes a log line only when that pair
    /// changes.
    /// </summary>
    private string? _loggedDeckState;
    /// <summary>
    /// Non-null only while a fade-out is waiting to stop the deck; FadeOutCore and CancelFadeOut
    /// both set it back to null.
    /// </summary>
    private System.Threading.CancellationTokenSource? _deckFadeCts;
    /// <summary>
    /// The volume the first of a run of fade-outs started from, put back after the stop or on
    /// cancel.
    /// </summary>
    private float _fadeOutVolume;
    /// <summary>
    /// Set while Refresh copies the deck's volume into Volume, so OnVolumeChanged does not send
    /// that copy back to the deck.
    /// </summary>
    private bool _syncingVolume;

    /// <summary>
    /// Only an explicit false blocks the loop; a null callback allows it.
    /// </summary>
    public Func<bool>? CanUseLoop { get; set; }
    public Action? LoopBlocked { get; set; }

    /// <summary>True when AUTO is actively playing — blocks file import.</summary>
    public Func<bool>? IsAutoPlayActive { get; set; }

    /// <summary>True when this deck is the one AUTO is playing right now (targeted transport override).</summary>
    public Func<bool>? IsAutoPlayCurrent { get; set; }

    /// <summary>Play/pause handling when this deck is the current AUTO slot (targeted pause override).</summary>
    public Action? ToggleAutoPlayPause { get; set; }

    /// <summary>Stop/Fade/Loop takeover: the host handles the AUTO handover, then runs the callback.</summary>
    public Action<Action>? RequestAutoPlayTakeover { get; set; }

    public Action? ImportBlocked { get; set; }
    /// <summary>
    /// Maps a file path to a cached start/end range; a result is used only when End is greater than
    /// Start.
    /// </summary>
    public Func<string, (double Start, double End)?>? AutoPlayRangeLookup { get; set; }

    public int Index { get; }
    public string DeckLabel => "T" + (Index + 1);
    /// <summary>
    /// Even indexes put the title on the left: index 0 (T1) is left and index 1 (T2) is right.
    /// </summary>
    public bool TitleOnLeft => Index % 2 == 0;
    public bool TitleOnRight => !TitleOnLeft;
    public Avalonia.Controls.Dock TabDock => TitleOnLeft ? Avalonia.Controls.Dock.Left : Avalonia.Controls.Dock.Right;
    public Avalonia.Controls.Dock VolumeDock => TitleOnLeft ? Avalonia.Controls.Dock.Right : Avalonia.Controls.Dock.Left;
    public CornerRadius TabCorner => new(8);
    public IBrush AccentBrush { get; }
    public string PlayPauseGlyph => IsPlaying ? "\u23F8" : "\u25B6";
    /// <summary>
    /// A marker of 0 means unset, so a marker exactly at the track start counts as no marker.
    /// </summary>
    public bool LoopStartActive => LoopStartSeconds > 0;
    public bool LoopEndActive => LoopEndSeconds > 0;
    /// <summary>
    /// Clamped to 0.2–30 seconds wherever a fade uses it.
    /// </summary>
    public double FadeSeconds { get; set; } = 2;

    [ObservableProperty] private bool canLoad = true;
    [ObservableProperty] private Bitmap? cover;
    [ObservableProperty] private bool hasCover;
    /// <summary>
    /// File path of the cover on display; Refresh reloads the cover only when the track's path
    /// differs from this.
    /// </summary>
    private string? _coverPath;
    /// <summary>
    /// Artwork bytes read at load time, handed to the next cover load once and then dropped.
    /// </summary>
    private byte[]? _coverData;
    [ObservableProperty] private string title = "No track";
    [ObservableProperty] private string subtitle = "";
    [ObservableProperty] private string stateText = "Empty";
    [ObservableProperty] private string timeText = "00:00 / 00:00";
    [ObservableProperty] private string remainingText = "-00:00";
    [ObservableProperty] private double positionSeconds;
    [ObservableProperty] private double progress;
    [ObservableProperty] private long waveformSeed;
    [ObservableProperty] private double energyLevel;
    [ObservableProperty] private double coverSize = 53;
    /// <summary>
    /// Refresh keeps this at least 1, so a binding that uses it as a maximum never gets zero.
    /// </summary>
    [ObservableProperty] private double durationSeconds = 1;
    [ObservableProperty] private double volume = 0.8;
    [ObservableProperty] private bool hasTrack;
    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private bool isPaused;
    [ObservableProperty] private bool isStopped = true;
    [ObservableProperty] private bool pauseBlinkOn;
    [ObservableProperty] private double pauseIconOpacity = 1d;
    [ObservableProperty] private double pauseBadgeOpacity = 1d;
    [ObservableProperty] private bool showPausedBadge;
    [ObservableProperty] private bool autoPlayAfterLoad;
    [ObservableProperty] private string? errorText;
    [ObservableProperty] private double peakLevel;
    [ObservableProperty] private double rmsLevel;
    [ObservableProperty] private double peakHold;
    [ObservableProperty] private bool isClipping;
    /// <summary>
    /// Time until which IsClipping stays true after the last near-full-scale peak.
    /// </summary>
    private DateTime _clipUntil;
    [ObservableProperty] private double loopStartSeconds;
    [ObservableProperty] private double loopEndSeconds;
    [ObservableProperty] private bool hasLoop;
    [ObservableProperty] private string loopButtonText = "A-B";
    /// <summary>
    /// Reset on each entry into pause, so the blink always starts in its visible half.
    /// </summary>
    private DateTime _pauseBlinkStarted = DateTime.UtcNow;
    [ObservableProperty] private double toneLow = 0.5;
    [ObservableProperty] private double toneHigh = 0.5;
    [ObservableProperty] private IReadOnlyList<float>? waveformPeaks;
    /// <summary>
    /// The track the loop markers belong to; when the deck's track reference changes, Refresh
    /// clears the markers.
    /// </summary>
    private Core.Models.TrackInfo? _abTrack;
    /// <summary>
    /// True once a range from AutoPlayRangeLookup or from the user is in place, so
    /// ApplyAutoPlayRangeIfNeeded does not apply it again.
    /// </summary>
    private bool _autoRangeApplied;

    public DeckViewModel(IDeck deck, int index, Func<Task<string?>> pickAudioFile)
    {
        _deck = deck;
        Index = index;
        _pickAudioFile = pickAudioFile;
        AccentBrush = new SolidColorBrush(Theme.DeckPalette.ForIndex(index));
        // Starting from the deck's own values means the change handlers write the same values
        // straight back.
        Volume = _deck.Volume;
        ToneLow = _deck.ToneLow;
        ToneHigh = _deck.ToneHigh;
        Refresh();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Only an explicit true blocks; with no callback set, import is allowed.
        if (IsAutoPlayActive?.Invoke() == true)
        {
            ImportBlocked?.Invoke();
            return;
        }
        var path = await _pickAudioFile();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        LoadFile(path);
    }

    public void LoadFile(string path, bool applyAutoPlay = true)
    {
        if (IsAutoPlayActive?.Invoke() == true)
        {
            ImportBlocked?.Invoke();
            return;
        }
        // Stops a pending fade-out from stopping the new track and restores the volume it lowered.
        CancelFadeOut();
        try
        {
            // If Load throws, the catch sets ErrorText and skips the steps below, so hash, markers
            // and range stay as they were.
            _deck.Load(path);
            // Read embedded artwork on the UI thread the instant the deck holds the file; a failed
            // load keeps the old track's cover.
            _coverData = Core.Library.TrackArtwork.Load(path);
            // Clearing the path makes the next Refresh load the cover even when the same file is
            // reloaded.
            _coverPath = null;
            // The seed depends only on the path, so the same file always gets the same value.
            WaveformSeed = StableHash(path);
            // This clears _autoRangeApplied; SetPlaybackRange then sets it again if a cached range
            // exists.
            ResetLoopMarkers(_deck.Track);
            var range = AutoPlayRangeLookup?.Invoke(path);
            if (range is { } cached && cached.End > cached.Start)
            {
                SetPlaybackRange(cached.Start, cached.End);
            }

            ErrorText = null;

            // RestoreSession passes false, so a restored deck never starts playing by itself.
            if (applyAutoPlay && AutoPlayAfterLoad)
            {
                _deck.Play();
            }
        }
        catch (Exception ex)
        {
            ErrorText = ex.Message;
        }

        // Runs on both success and failure, so the error and the deck's current state both reach
        // the UI.
        Refresh();
    }

    public string? SessionFilePath => _deck.Track?.FilePath;

    /// <summary>
    /// Clears both markers and the loop on the deck, and ties the now-empty markers to the given
    /// track.
    /// </summary>
    private void ResetLoopMarkers(Core.Models.TrackInfo? track)
    {
        _abTrack = track;
        _autoRangeApplied = false;
        LoopStartSeconds = 0;
        LoopEndSeconds = 0;
        HasLoop = false;
        LoopButtonText = "A-B";
        _deck.ClearLoop();
    }

    public void ApplyAutoPlayRangeIfNeeded()
    {
        // Markers already set by hand or an earlier range win over the cached range.
        if (LoopStartSeconds > 0 || LoopEndSeconds > 0 || _autoRangeApplied)
        {
            return;
        }

        var path = _deck.Track?.FilePath;
        if (path is null)
        {
            return;
        }

        var range = AutoPlayRangeLookup?.Invoke(path);
        if (range is { } cached && cached.End > cached.Start)
        {
            _autoRangeApplied = true;
            SetPlaybackRange(cached.Start, cached.End);
        }
    }

    /// <summary>
    /// Returns false without loading when the path is blank or the file is missing.
    /// </summary>
    public bool RestoreSession(string path, double volume, double toneLow, double toneHigh, double positionSeconds = 0)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            return false;
        }

        LoadFile(path, applyAutoPlay: false);
        // The setters below push each clamped value to the deck through their change handlers.
        Volume = double.Clamp(volume, 0, 1);
        ToneLow = double.Clamp(toneLow, 0, 1);
        ToneHigh = double.Clamp(toneHigh, 0, 1);
        // The position must be more than 0.1 s in and more than 0.2 s before the end: with 180 s,
        // only 0.1 < p < 179.8 is used.
        if (positionSeconds > 0.1 && positionSeconds < DurationSeconds - 0.2)
        {
            _deck.Seek(TimeSpan.FromSeconds(positionSeconds));
            Refresh();
        }

        // True only if the load raised no error and the deck is not already at its end.
        return ErrorText is null && _deck.State != DeckPlaybackState.Ended;
    }

    public void Start()
    {
        _deck.Play();
        Refresh();
    }

    /// <summary>
    /// Unlike SetPlaybackRange, this turns looping on and sends the range to the deck.
    /// </summary>
    public void SetLoopRange(TimeSpan start, TimeSpan end)
    {
        LoopStartSeconds = start.TotalSeconds;
        LoopEndSeconds = end.TotalSeconds;
        HasLoop = true;
        ApplyLoopToDeck();
        Refresh();
    }

    /// <summary>
    /// Stores start and end markers without turning looping on.
    /// </summary>
    public void SetPlaybackRange(double startSeconds, double endSeconds)
    {
        var duration = _deck.Duration.TotalSeconds;
        if (duration <= 0)
        {
            return;
        }

        // With a 200 s track, start 250 becomes 199.9; an end of 100 is not after the start, so it
        // becomes 200, clamped to [200, 200].
        var start = double.Clamp(startSeconds, 0, Math.Max(0, duration - 0.1));
        // The end is kept at least 0.1 s after the start: start 10 with end 10.05 becomes end
        // 10.1.
        var end = double.Clamp(endSeconds > start ? endSeconds : duration, Math.Min(duration, start + 0.1), duration);
        LoopStartSeconds = start;
        LoopEndSeconds = end;
        HasLoop = false;
        LoopButtonText = "A-B";
        _abTrack = _deck.Track;
        _autoRangeApplied = true;
        // The marker change handlers ran while HasLoop might still have been true and may have set
        // a loop; this call removes it.
        _deck.ClearLoop();
        Refresh();
    }

    [RelayCommand]
    private void SetLoopBegin()
    {
        if (_deck.Track is null)
        {
            return;
        }
        // Pressing again with a marker set clears it; otherwise the current position is taken, and
        // a position of 0 leaves the marker unset.
        LoopStartSeconds = LoopStartSeconds > 0 ? 0 : _deck.Position.TotalSeconds;
        // Marks the range as user-set, so a cached range cannot replace it later even if both
        // markers are cleared.
        _autoRangeApplied = true;
        ApplyLoopToDeck();
        Refresh();
    }

    [RelayCommand]
    private void SetLoopEnd()
    {
        if (_deck.Track is null)
        {
            return;
        }
        LoopEndSeconds = LoopEndSeconds > 0 ? 0 : _deck.Position.TotalSeconds;
        _autoRangeApplied = true;
        ApplyLoopToDeck();
        Refresh();
    }

    [RelayCommand]
    private void ToggleAutoPlayAfterLoad()
    {
        AutoPlayAfterLoad = !AutoPlayAfterLoad;
    }

    [RelayCommand]
    private void Play()
    {
        CancelFadeOut();
        _deck.Play();
        Refresh();
    }

    [RelayCommand]
    private void Seek(double progress)
    {
        if (_deck.Track is null || _deck.Duration <= TimeSpan.Zero)
        {
            return;
        }

        // Progress is a 0–1 fraction of the duration: 0.25 on a 240 s track seeks to 60 s.
        var normalized = Math.Clamp(progress, 0, 1);
        var target = TimeSpan.FromSeconds(normalized * _deck.Duration.TotalSeconds);
        var stateBefore = _deck.State;
        _deck.Seek(target);
        Refresh();
        PlayheadDebug.Log(
            $"[deck] seek {progress:0.000} state {stateBefore}->{_deck.State} " +
            $"pos={_deck.Position.TotalSeconds:0.00} stopped={IsStopped} paused={IsPaused} progress={Progress:0.000}");
    }

    [RelayCommand]
    private void TogglePlayPause()
    {
        // When AUTO is playing this deck, the host handles play/pause and the deck is not touched
        // here.
        if (IsAutoPlayCurrent?.Invoke() == true && ToggleAutoPlayPause is { } autoToggle)
        {
            autoToggle();
            Refresh();
            return;
        }
        CancelFadeOut();
        // Any state other than Playing, including Paused, Loaded and Ended, leads to Play.
        if (_deck.State == DeckPlaybackState.Playing)
        {
            _deck.Pause();
        }
        else
        {
            _deck.Play();
        }
        Refresh();
    }

    [RelayCommand]
    private void Pause()
    {
        CancelFadeOut();
        _deck.Pause();
        Refresh();
    }

    [RelayCommand]
    private void Stop()
    {
        // The host performs the AUTO handover and then calls StopCore itself.
        if (IsAutoPlayCurrent?.Invoke() == true && RequestAutoPlayTakeover is { } takeover)
        {
            takeover(StopCore);
            return;
        }

        StopCore();
    }

    private void StopCore()
    {
        CancelFadeOut();
        _deck.Stop();
        Refresh();
    }

    [RelayCommand]
    private void FadeIn()
    {
        if (IsAutoPlayCurrent?.Invoke() == true && RequestAutoPlayTakeover is { } takeover)
        {
            takeover(FadeInCore);
            return;
        }

        FadeInCore();
    }

    private void FadeInCore()
    {
        // Does nothing without a track or while already playing.
        if (_deck.Track is null || _deck.State == DeckPlaybackState.Playing)
        {
            return;
        }

        // Cancel any outstanding fade-out so its tail cannot call Stop() afterwards.
        CancelFadeOut();
        // CancelFadeOut has already restored the pre-fade volume, so an interrupted fade-out fades
        // back in to that level.
        var targetVolume = _deck.Volume;
        if (targetVolume <= 0.01f)
        {
            // A volume at or below 0.01 would make the fade silent, so it ramps to 0.8 instead.
            targetVolume = 0.8f;
        }
        // Starting at zero makes the ramp audible from silence.
        _deck.Volume = 0f;
        _deck.Play();
        // FadeSeconds of 0.05 becomes 0.2 s and 45 becomes 30 s.
        _deck.FadeTo(targetVolume, TimeSpan.FromSeconds(Math.Clamp(FadeSeconds, 0.2, 30)));
        Refresh();
    }

    [RelayCommand]
    private async Task FadeOut()
    {
        if (IsAutoPlayCurrent?.Invoke() == true && RequestAutoPlayTakeover is { } takeover)
        {
            // The takeover callback is synchronous, so the fade task is started here and not
            // awaited.
            takeover(() => _ = FadeOutCore());
            return;
        }

        await FadeOutCore();
    }

    private async Task FadeOutCore()
    {
        // Only a playing deck can be faded out.
        if (_deck.State != DeckPlaybackState.Playing)
        {
            return;
        }
        // A fade-out pressed again while one runs keeps the volume the first one started from.
        _fadeOutVolume = _deckFadeCts is null ? _deck.Volume : _fadeOutVolume;
        // Cancels the earlier fade's wait; its catch returns without stopping the deck.
        _deckFadeCts?.Cancel();
        _deckFadeCts?.Dispose();
        // The token is kept in a local variable, so this call checks its own token even after
        // _deckFadeCts points to a newer fade.
        var cts = new System.Threading.CancellationTokenSource();
        _deckFadeCts = cts;
        var original = _fadeOutVolume;
        var duration = TimeSpan.FromSeconds(Math.Clamp(FadeSeconds, 0.2, 30));
        // The deck ramps the volume itself; the wait below lasts the same time, so the stop comes
        // when the ramp should reach zero.
        _deck.FadeTo(0f, duration);
        try
        {
            await Task.Delay(duration, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A later fade, play, pause, stop or load replaced this fade; do not stop the new audio.
            return;
        }
        // Catches a cancel that comes after the wait has finished.
        if (cts.IsCancellationRequested)
        {
            return;
        }

        // Cleared before the stop, so a later CancelFadeOut finds nothing to cancel.
        _deckFadeCts = null;
        _deck.Stop();
        // Restored after the stop, so the next play is heard at the pre-fade level.
        _deck.Volume = original;
        Refresh();
    }

    /// <summary>
    /// Cancels a fade-out still waiting to stop the deck and puts back the volume it started from,
    /// so what the user does next is neither stopped nor left quiet by it.
    /// </summary>
    private void CancelFadeOut()
    {
        if (_deckFadeCts is null)
        {
            return;
        }
        _deckFadeCts.Cancel();
        _deckFadeCts.Dispose();
        _deckFadeCts = null;
        _deck.Volume = _fadeOutVolume;
    }

    [RelayCommand]
    private void ToggleLoop()
    {
        // Only an explicit false blocks looping.
        if (CanUseLoop?.Invoke() == false)
        {
            LoopBlocked?.Invoke();
            return;
        }
        if (IsAutoPlayCurrent?.Invoke() == true && RequestAutoPlayTakeover is { } takeover)
        {
            takeover(ToggleLoopCore);
            return;
        }

        ToggleLoopCore();
    }

    private void ToggleLoopCore()
    {
        if (_deck.Track is null)
        {
            return;
        }
        // Toggling keeps the markers; ApplyLoopToDeck clears the deck's loop when HasLoop becomes
        // false.
        HasLoop = !HasLoop;
        ApplyLoopToDeck();
        Refresh();
    }

    /// <summary>
    /// Turns the markers into the deck's loop: on a 180 s track, unset markers loop 0–180; start 50
    /// with end 30 loops 50–180.
    /// </summary>
    private void ApplyLoopToDeck()
    {
        if (_deck.Track is null || !HasLoop)
        {
            _deck.ClearLoop();
            return;
        }

        var duration = _deck.Duration;
        if (duration <= TimeSpan.Zero)
        {
            _deck.ClearLoop();
            return;
        }

        var loopStart = LoopStartSeconds > 0 ? TimeSpan.FromSeconds(Math.Clamp(LoopStartSeconds, 0, duration.TotalSeconds)) : TimeSpan.Zero;
        var loopEnd = LoopEndSeconds > 0 ? TimeSpan.FromSeconds(Math.Clamp(LoopEndSeconds, 0, duration.TotalSeconds)) : duration;
        if (loopEnd <= loopStart)
        {
            loopEnd = duration;
        }
        // Still true when the start was clamped to the duration, for example start 200 on a 180 s
        // track, so no loop is set.
        if (loopEnd <= loopStart)
        {
            _deck.ClearLoop();
            return;
        }

        _deck.SetLoop(loopStart, loopEnd);
    }

    /// <summary>
    /// When true, Refresh turns the Ended state into a stop.
    /// </summary>
    public bool ResetAtEnd { get; set; }

    public void Refresh()
    {
        if (ResetAtEnd && _deck.State == DeckPlaybackState.Ended)
        {
            _deck.Stop();
        }
        var track = _deck.Track;
        // Any change of the deck's track object, including an unload, clears the loop markers.
        if (!ReferenceEquals(track, _abTrack))
        {
            ResetLoopMarkers(track);
        }
        CanLoad = IsAutoPlayActive?.Invoke() != true;
        HasTrack = track is not null;
        Title = track?.Title ?? "No track";
        Subtitle = track is null ? "" : (string.IsNullOrWhiteSpace(track.Artist) ? "Unknown Artist" : track.Artist);

        // The cover is reloaded only when the file path changes, not on every Refresh.
        if (track?.FilePath != _coverPath)
        {
            _coverPath = track?.FilePath;
            Cover = null;
            HasCover = false;
            if (track is not null)
            {
                Cover = Services.ArtworkProvider.Load(track.FilePath, _coverData);
                HasCover = Cover is not null;
                _coverData = null;
            }
        }

        StateText = _deck.State.ToString();
        IsPlaying = _deck.State == DeckPlaybackState.Playing;
        IsPaused = _deck.State == DeckPlaybackState.Paused;
        // Ended, Loaded and Empty all count as stopped; Playing and Paused do not.
        IsStopped = _deck.State is DeckPlaybackState.Ended or DeckPlaybackState.Loaded or DeckPlaybackState.Empty;
        var deckSnapshot = $"{StateText}|{IsStopped}";
        if (deckSnapshot != _loggedDeckState)
        {
            _loggedDeckState = deckSnapshot;
            PlayheadDebug.Log($"[deck] refresh state={StateText} stopped={IsStopped} " +
                              $"pos={_deck.Position.TotalSeconds:0.00}/{_deck.Duration.TotalSeconds:0.00}");
        }
        if (IsPaused && HasTrack)
        {
            // 1000 ms cycle, on for the first 500 ms: 1250 ms after pausing gives 250 (on), 1700
            // gives 700 (off, 0.30 opacity).
            var pauseBlink = (DateTime.UtcNow - _pauseBlinkStarted).TotalMilliseconds % 1000d < 500d;
            PauseBlinkOn = pauseBlink;
            PauseIconOpacity = pauseBlink ? 1.0 : 0.30;
            PauseBadgeOpacity = pauseBlink ? 1.0 : 0.30;
            ShowPausedBadge = true;
        }
        else
        {
            PauseBlinkOn = false;
            PauseIconOpacity = 1.0;
            PauseBadgeOpacity = 1.0;
            ShowPausedBadge = false;
        }

        var position = _deck.Position;
        var duration = _deck.Duration;
        PositionSeconds = position.TotalSeconds;
        // An empty deck with duration 0 gets 1.
        DurationSeconds = Math.Max(1, duration.TotalSeconds);
        TimeText = Format(position) + " / " + Format(duration);
        // Remaining time never goes below zero.
        RemainingText = "-" + Format(duration > position ? duration - position : TimeSpan.Zero);
        Progress = duration.TotalSeconds <= 0 ? 0 : Math.Clamp(position.TotalSeconds / duration.TotalSeconds, 0, 1);
        EnergyLevel = _deck.RmsLevel;
        // Without a higher new peak, each Refresh lowers the meter to 82% of its value: 1.0, then
        // 0.82, then 0.67. PeakHold falls 1.5% per call and never below PeakLevel.
        PeakLevel = Math.Max(_deck.PeakLevel, PeakLevel * 0.82);
        PeakHold = Math.Max(PeakLevel, PeakHold * 0.985);
        // A peak of 0.98 or more keeps IsClipping true for 1.2 s after the latest such reading.
        if (_deck.PeakLevel >= 0.98)
        {
            _clipUntil = DateTime.UtcNow.AddSeconds(1.2);
        }
        IsClipping = DateTime.UtcNow < _clipUntil;
        RmsLevel = _deck.RmsLevel;
        // A reference check, so the UI is notified only when the deck returns a different list.
        if (!ReferenceEquals(WaveformPeaks, _deck.WaveformPeaks))
        {
            WaveformPeaks = _deck.WaveformPeaks;
        }
        // Picks up volume changes made by the deck itself, such as fades, without sending them
        // back.
        if (Math.Abs(Volume - _deck.Volume) > 0.001)
        {
            _syncingVolume = true;
            Volume = _deck.Volume;
            _syncingVolume = false;
        }
    }

    /// <summary>
    /// Zero or negative gives 00:00; under an hour gives mm:ss; 3725 s gives 1:02:05.
    /// </summary>
    private static string Format(TimeSpan value)
    {
        if (value <= TimeSpan.Zero)
        {
            return "00:00";
        }

        return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"mm\:ss");
    }

    /// <summary>
    /// An FNV-1a style 64-bit hash over the path's UTF-16 chars, which gives the same value in
    /// every run, unlike string.GetHashCode, which .NET randomizes per process.
    /// </summary>
    private static long StableHash(string value)
    {
        // Lets the multiply wrap instead of throwing on overflow.
        unchecked
        {
            ulong hash = 14695981039346656037uL;
            foreach (var ch in value)
            {
                hash ^= ch;
                hash *= 1099511628211uL;
            }
            // Keeps the bits as they are, so the result may be negative.
            return (long)hash;
        }
    }

    partial void OnVolumeChanged(double value)
    {
        OnPropertyChanged(nameof(VolumeText));
        if (!_syncingVolume)
        {
            // Only slider changes reach the deck; copies made by Refresh are skipped.
            _deck.Volume = (float)value;
        }
    }

    partial void OnIsPlayingChanged(bool value)
    {
        OnPropertyChanged(nameof(PlayPauseGlyph));
    }

    partial void OnIsPausedChanged(bool value)
    {
        if (value)
        {
            _pauseBlinkStarted = DateTime.UtcNow;
        }
    }

    partial void OnLoopStartSecondsChanged(double value)
    {
        OnPropertyChanged(nameof(LoopStartActive));
        // Marker edits while looping is on update the deck's loop at once.
        if (HasLoop)
        {
            ApplyLoopToDeck();
        }
    }

    partial void OnLoopEndSecondsChanged(double value)
    {
        OnPropertyChanged(nameof(LoopEndActive));
        if (HasLoop)
        {
            ApplyLoopToDeck();
        }
    }

    public string ToneLowText => FormatTone(ToneLow);
    public string ToneHighText => FormatTone(ToneHigh);
    /// <summary>
    /// A volume of 0.8 shows as 80%.
    /// </summary>
    public string VolumeText => $"{(int)Math.Round(Volume * 100)}%";

    partial void OnToneLowChanged(double value)
    {
        _deck.ToneLow = (float)value;
        OnPropertyChanged(nameof(ToneLowText));
    }

    partial void OnToneHighChanged(double value)
    {
        _deck.ToneHigh = (float)value;
        OnPropertyChanged(nameof(ToneHighText));
    }

    private static string FormatTone(double normalized)
    {
        // The 0–1 knob maps to -15 to +15 dB: 0.75 gives +7.5 dB, and 0.5 uses the zero section
        // and shows 0.0 dB.
        var db = (normalized - 0.5) * 30;
        return db.ToString("+0.0;-0.0;0.0") + " dB";
    }
}
