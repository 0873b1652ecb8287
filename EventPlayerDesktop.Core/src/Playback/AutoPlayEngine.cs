/*
 * Plays a queue of tracks without gaps on two decks: one deck plays while the other holds the next
 * track preloaded and muted, and at each track end the two trade roles through a timed fade. The
 * public members and the 50 ms timer tick share one lock, so queue and deck state change only
 * under that gate. Start loads the current track on the primary deck and ramps its volume up on a
 * background task. Tick then watches the remaining time, starts a crossfade inside the fade
 * window, and once the window has passed FinishCrossfade swaps the decks and preloads the
 * following track. StopWithFade ramps both decks to zero and leaves Tick to call StopInternal,
 * which puts back the volumes saved before any fade.
 */
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Models;

namespace EventPlayerDesktop.Core.Playback;

public sealed class AutoPlayEngine : IDisposable
{
  private readonly object _gate = new();
  private readonly AutoPlayQueue _queue = new();
  private readonly IDeck _primary;
  private readonly IDeck _secondary;
  private readonly Timer _timer;
  /// <summary>
  /// _primary and _secondary never change, while _active and _standby are swapped by reference in
  /// FinishCrossfade; ActiveDeckIndex compares them to report 0 or 1.
  /// </summary>
  private IDeck _active;
  private IDeck _standby;
  private TimeSpan _crossfade = TimeSpan.FromSeconds(5);
  private DateTime _crossfadeStarted;
  private DateTime _pausedAt;
  private bool _crossfading;
  /// <summary>
  /// State of the start fade-in: its cancellation source, the running ramp task and the deck it is
  /// raising, read by StopInternal and StopWithFade to cut the ramp short.
  /// </summary>
  private CancellationTokenSource? _startFadeCts;
  private Task? _startFadeRamp;
  private IDeck? _startFadeDeck;
  private bool _playing;
  private bool _loop;
  private bool _disposed;
  private bool _fadingOut;
  private DateTime _fadeOutStarted;
  private float _startFadeTargetVolume = 1.0f;
  /// <summary>
  /// Volumes saved before a fade drives a deck to zero, so they can be put back once it ends: the
  /// _fade pair for a stop fade, the _crossfade pair for a track change.
  /// </summary>
  private float _fadeActiveVolume = 1.0f;
  private float _fadeStandbyVolume = 1.0f;
  private float _crossfadeActiveVolume = 1.0f;
  private float _crossfadeStandbyVolume = 1.0f;
  private AutoPlayState _state;

  public AutoPlayEngine(IDeck primary, IDeck secondary)
  {
    _primary = primary;
    _secondary = secondary;
    _active = primary;
    _standby = secondary;
    // The timer is created stopped (infinite due time) with a 50 ms period; Change(50, 50) starts
    // it and Change(Timeout.Infinite, ...) halts it.
    _timer = new Timer(_ => Tick(), null, Timeout.Infinite, 50);
  }

  public AutoPlayState State { get { lock (_gate) return _state; } }
  public TrackInfo? Current { get { lock (_gate) return _queue.Current; } }
  public int ActiveDeckIndex { get { lock (_gate) return ReferenceEquals(_active, _primary) ? 0 : 1; } }
  public int CurrentTrackIndex { get { lock (_gate) return _queue.CurrentTrackIndex; } }
  public TrackInfo? NextTrack { get { lock (_gate) return _queue.PeekNext; } }

  public TimeSpan Crossfade
  {
    get { lock (_gate) return _crossfade; }
    set { lock (_gate) _crossfade = value < TimeSpan.Zero ? TimeSpan.Zero : value; }
  }

  public bool LoopList
  {
    get { lock (_gate) return _loop; }
    set { lock (_gate) _loop = value; }
  }

  public void SetPlaylist(IEnumerable<TrackInfo> tracks, AutoPlayMode mode = AutoPlayMode.Sequential)
  {
    lock (_gate)
    {
      StopInternal();
      _queue.Reset(tracks, mode);
      _state = AutoPlayState.Stopped;
    }
  }

  public void AddTracks(IEnumerable<TrackInfo> tracks)
  {
    lock (_gate)
    {
      _queue.Append(tracks);
      // During a crossfade the standby deck is the incoming track, so it is only reloaded outside
      // one.
      if (_playing && !_crossfading)
        PreloadNext();
    }
  }

  /// <summary>Replaces metadata for one queue slot (duplicate-path safe vs. file-path lookup).</summary>
  public void UpdateTrackAt(int index, TrackInfo track)
  {
    lock (_gate)
    {
      _queue.UpdateTrackAt(index, track);
      // Avoid touching decks mid-crossfade; updated trim applies on the next prepared track.
      if ((_playing || _state == AutoPlayState.Paused) && !_crossfading)
        PreloadNext();
    }
  }

  public void ReplaceQueueKeepCurrent(IEnumerable<TrackInfo> tracks)
  {
    lock (_gate)
    {
      _queue.ReplaceKeepCurrent(tracks);
      if (_playing && !_crossfading)
        PreloadNext();
    }
  }

  public void SetMode(AutoPlayMode mode)
  {
    lock (_gate)
      _queue.SetMode(mode);
  }

  public void Start()
  {
    lock (_gate)
    {
      // An empty queue has no current track, so Start does nothing.
      if (_disposed || _queue.Current is null)
        return;
      StartInternal();
    }
  }

  public void Pause()
  {
    lock (_gate)
    {
      // A stop still fading out has already ended the run; pausing it would let Resume report a
      // run that the fade then stops.
      if (!_playing || _fadingOut)
        return;
      _playing = false;
      _state = AutoPlayState.Paused;
      _pausedAt = DateTime.UtcNow;
      // The timer keeps firing while paused, but Tick returns at once because _playing is false.
      _active.Pause();
      if (_crossfading)
        _standby.Pause();
    }
  }

  public void Resume()
  {
    lock (_gate)
    {
      if (_state != AutoPlayState.Paused)
        return;
      _playing = true;
      _state = _crossfading ? AutoPlayState.Crossfading : AutoPlayState.Playing;
      // The decks' fades stood still while paused, so the crossfade clock does too.
      _crossfadeStarted += DateTime.UtcNow - _pausedAt;
      _active.Play();
      if (_crossfading)
        _standby.Play();
    }
  }

  public void Stop()
  {
    lock (_gate)
    {
      StopInternal();
      _state = AutoPlayState.Stopped;
    }
  }

  /// <summary>Fades out quickly and stops playback without switching decks.</summary>
  public void StopWithFade()
  {
    lock (_gate)
    {
      if (_disposed || _fadingOut)
        return;
      // Paused or already stopped playback has nothing to fade, so it stops at once.
      if (!_playing && !_crossfading)
      {
        StopInternal();
        _state = AutoPlayState.Stopped;
        return;
      }

      _fadingOut = true;
      _fadeOutStarted = DateTime.UtcNow;
      _fadeActiveVolume = _active.Volume;
      _fadeStandbyVolume = _standby.Volume;
      // A start fade-in still ramping would keep raising the volume against this fade, so it is
      // stopped and the volume it was heading for is the one restored.
      if (_startFadeRamp is { IsCompleted: false } && ReferenceEquals(_startFadeDeck, _active))
      {
        _startFadeCts?.Cancel();
        _fadeActiveVolume = _startFadeTargetVolume;
      }
      // Both decks fade over the same window that Tick measures from _fadeOutStarted; _playing
      // stays true so Tick keeps running until StopInternal.
      var d = EffectiveCrossfade;
      _active.FadeTo(0f, d);
      _standby.FadeTo(0f, d);
      _crossfading = false;
      _state = AutoPlayState.Stopped;
      _timer.Change(50, 50);
    }
  }

  /// <summary>
  /// A zero crossfade setting still gives a 600 ms ramp for the start fade, the stop fade and
  /// automatic track changes; Next, Previous and PlayFrom pass an explicit zero instead.
  /// </summary>
  private TimeSpan EffectiveCrossfade =>
    _crossfade > TimeSpan.Zero ? _crossfade : TimeSpan.FromMilliseconds(600);

  public void Next()
  {
    lock (_gate)
    {
      // A stop still fading out has ended the run, so Next and Previous wait for a new start.
      if (_fadingOut || (!_playing && _state != AutoPlayState.Paused)) return;
      // A running crossfade is completed first, so the skip starts from a settled active deck.
      if (_crossfading) FinishCrossfade();
      if (_state == AutoPlayState.Paused)
      {
        _playing = true;
        _state = AutoPlayState.Playing;
        _active.Play();
      }

      TrackInfo? next;
      // At the end of the queue Next wraps to the first track only with LoopList on; otherwise it
      // does nothing.
      if (_queue.PeekNext is not null)
        next = _queue.Next();
      else if (_loop)
        next = _queue.First();
      else
        return;
      if (next is not null) StartCrossfadeTo(next, TimeSpan.Zero);
    }
  }

  public void Previous()
  {
    lock (_gate)
    {
      if (_fadingOut || (!_playing && _state != AutoPlayState.Paused)) return;
      if (_crossfading) FinishCrossfade();
      if (_state == AutoPlayState.Paused)
      {
        _playing = true;
        _state = AutoPlayState.Playing;
        _active.Play();
      }

      // Previous returns null at the first position, so it never wraps.
      var prev = _queue.Previous();
      if (prev is not null) StartCrossfadeTo(prev, TimeSpan.Zero);
    }
  }

  public void PlayFrom(TrackInfo track)
  {
    lock (_gate)
    {
      // Read before Select moves the position, so a click on the track already playing can be
      // recognised.
      var previous = _queue.Current;
      if (_disposed || !_queue.Select(track))
        return;

      // Start playing from stopped or after reaching the end of the queue.
      if (_state is AutoPlayState.Stopped or AutoPlayState.Ended)
      {
        StartInternal();
        return;
      }

      if (_crossfading)
        return;

      // Ignore clicks on the track that is already playing.
      if (Equals(previous, track))
        return;

      if (_state == AutoPlayState.Paused)
      {
        _playing = true;
        _state = AutoPlayState.Playing;
        _active.Play();
      }

      StartCrossfadeTo(track, TimeSpan.Zero);
    }
  }

  public void PlayFromIndex(int trackIndex)
  {
    lock (_gate)
    {
      var previousIndex = _queue.CurrentTrackIndex;
      if (_disposed || !_queue.SelectIndex(trackIndex))
        return;

      var track = _queue.Current;
      if (track is null)
        return;

      if (_state is AutoPlayState.Stopped or AutoPlayState.Ended)
      {
        StartInternal();
        return;
      }

      // Comparing queue slot indexes tells apart two entries for the same track.
      if (_crossfading || previousIndex == trackIndex)
        return;

      if (_state == AutoPlayState.Paused)
      {
        _playing = true;
        _state = AutoPlayState.Playing;
        _active.Play();
      }

      StartCrossfadeTo(track, TimeSpan.Zero);
    }
  }

  private void StartInternal()
  {
    var current = _queue.Current;
    if (current is null) return;
    // After StopInternal a fresh run always starts with the primary deck active.
    StopInternal();
    _active = _primary;
    _standby = _secondary;
    _active.EngineGain = 1f;
    // Engine gain 0 keeps the standby deck silent while it holds the preloaded next track.
    _standby.EngineGain = 0f;
    Load(_active, current);
    // A failed load has ended the run (see Load); the deck does not hold the track.
    if (!SameFile(_active.Track, current)) return;
    _startFadeTargetVolume = _active.Volume;
    // A saved volume at or below 0.01 would make the fade-in inaudible, so 0.8 is used as the
    // target instead.
    if (_startFadeTargetVolume <= 0.01f)
      _startFadeTargetVolume = 0.8f;
    _active.Volume = 0f;
    _active.Play();
    StartFirstTrackFade(_active, _startFadeTargetVolume);
    PreloadNext();
    _playing = true;
    _state = AutoPlayState.Playing;
    _timer.Change(50, 50);
  }

  private static bool SameFile(TrackInfo? a, TrackInfo b) =>
    a is not null && string.Equals(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);

  private void StartFirstTrackFade(IDeck deck, float target)
  {
    _startFadeCts?.Cancel();
    _startFadeCts?.Dispose();
    var cts = new CancellationTokenSource();
    _startFadeCts = cts;
    _startFadeDeck = deck;
    var duration = EffectiveCrossfade;
    // The floor of 1 ms keeps the progress division from dividing by zero.
    var totalMs = Math.Max(1, duration.TotalMilliseconds);
    _startFadeRamp = Task.Run(async () =>
    {
      try
      {
        var started = DateTime.UtcNow;
        while (true)
        {
          var elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
          var remainingMs = totalMs - elapsedMs;
          if (remainingMs <= 0)
            break;
          // Each wait is the remaining time rounded up, but no more than 50 ms and at least 1 ms;
          // example: total 5000 ms with 4980 ms elapsed waits 20 ms. Volume is target times
          // progress, so a target of 0.8 at 2500 of 5000 ms gives 0.4.
          await Task.Delay((int)Math.Min(50, Math.Max(1, Math.Ceiling(remainingMs))), cts.Token);
          if (cts.IsCancellationRequested)
            break;
          var progress = Math.Clamp((DateTime.UtcNow - started).TotalMilliseconds / totalMs, 0, 1);
          deck.Volume = (float)(target * progress);
        }

        // After cancellation the volume is left to whoever cancelled: StopInternal sets the target
        // itself, and StopWithFade records it as the volume to restore.
        if (!cts.IsCancellationRequested)
          deck.Volume = target;
      }
      catch (OperationCanceledException)
      {
      }
      catch
      {
        // Any other failure jumps straight to the full target volume.
        deck.Volume = target;
      }
    }, cts.Token);
  }

  private void StopInternal()
  {
    // A ramp cut off halfway would leave the deck at a partial volume, so its target is set back.
    if (_startFadeCts is not null)
    {
      _startFadeCts.Cancel();
      _startFadeCts.Dispose();
      _startFadeCts = null;
      if (_startFadeDeck is not null)
        _startFadeDeck.Volume = _startFadeTargetVolume;
    }

    // Both flags are captured before being cleared because they decide which pair of saved volumes
    // gets restored.
    var wasFadingOut = _fadingOut;
    var wasCrossfading = _crossfading;
    _playing = false;
    _crossfading = false;
    _fadingOut = false;
    _timer.Change(Timeout.Infinite, 50);
    StopPlaybackOnly();
    // Both decks come out of a stop at full engine gain.
    _active.EngineGain = 1f;
    _standby.EngineGain = 1f;
    if (wasFadingOut)
    {
      _active.Volume = _fadeActiveVolume;
      _standby.Volume = _fadeStandbyVolume;
    }
    else if (wasCrossfading)
    {
      _active.Volume = _crossfadeActiveVolume;
      _standby.Volume = _crossfadeStandbyVolume;
    }
  }

  private void StopPlaybackOnly()
  {
    try
    {
      // Exceptions from stopping the decks are swallowed.
      _primary.Stop();
      _secondary.Stop();
    }
    catch
    {
    }
  }

  private void Load(IDeck deck, TrackInfo track)
  {
    try
    {
      deck.Load(track.FilePath);
      // The deck is only seeked when the track has a positive effective start.
      if (track.EffectiveStart > TimeSpan.Zero)
        deck.Seek(track.EffectiveStart);
    }
    catch
    {
      // A failed load ends the run and halts the timer; callers notice it because the deck's track
      // does not match.
      _state = AutoPlayState.Ended;
      _playing = false;
      _timer.Change(Timeout.Infinite, 50);
    }
  }

  private void PreloadNext()
  {
    // With LoopList on, the first track is preloaded once the last one is playing.
    var next = _queue.PeekNext ?? (_loop ? _queue.PeekFirst : null);
    if (next is null)
      return;

    try
    {
      _standby.Load(next.FilePath);
      if (next.EffectiveStart > TimeSpan.Zero)
        _standby.Seek(next.EffectiveStart);
      _standby.EngineGain = 0f;
    }
    catch
    {
    }
  }

  private void Tick()
  {
    lock (_gate)
    {
      if (_disposed || !_playing) return;
      if (_fadingOut)
      {
        // The stop fade finishes after the same window it was started with; StopInternal then
        // stops both decks and restores their volumes.
        if (DateTime.UtcNow - _fadeOutStarted >= EffectiveCrossfade)
          StopInternal();
        return;
      }
      if (_crossfading)
      {
        if (DateTime.UtcNow - _crossfadeStarted >= EffectiveCrossfade)
          FinishCrossfade();
        return;
      }

      // A deck that has already reached its end moves to the next track at once.
      if (_active.State == DeckPlaybackState.Ended)
      {
        TryStartCrossfade();
        return;
      }

      // The track's effective end is used when positive, otherwise the deck's duration. Example:
      // end 3:00, position 2:56 and a 5 s fade leave 4 s, which is within 5 s, so a crossfade
      // starts.
      var end = _queue.Current?.EffectiveEnd ?? _active.Duration;
      if (end <= TimeSpan.Zero) end = _active.Duration;
      var remaining = end - _active.Position;
      // The last track without looping stops at its effective end instead of playing to the file's
      // end.
      if (remaining <= TimeSpan.Zero && _queue.PeekNext is null && !_loop)
      {
        StopActiveAtEnd();
        return;
      }
      // A positive duration is required, so a deck whose length is not known never triggers a
      // crossfade.
      if (_active.Duration > TimeSpan.Zero && remaining <= EffectiveCrossfade)
      {
        if (_queue.PeekNext is not null || _loop) TryStartCrossfade();
      }
    }
  }

  private void StopActiveAtEnd()
  {
    try
    {
      _active.Stop();
      _standby.Stop();
    }
    catch
    {
    }

    _active.EngineGain = 1f;
    _standby.EngineGain = 1f;
    _playing = false;
    _state = AutoPlayState.Ended;
    _timer.Change(Timeout.Infinite, 50);
  }

  private void TryStartCrossfade()
  {
    TrackInfo? next;
    if (_queue.PeekNext is not null)
      next = _queue.Next();
    else if (_loop)
      next = _queue.First();
    else
      next = null;
    if (next is null)
    {
      StopActiveAtEnd();
      return;
    }
    StartCrossfadeTo(next);
  }

  private void StartCrossfadeTo(TrackInfo next, TimeSpan? durationOverride = null)
  {
    if (!_playing || _crossfading) return;
    // The preloaded standby deck is reused when it holds the same file (path compared ignoring
    // case); otherwise the track is loaded now, and a failure ends the run.
    if (!SameFile(_standby.Track, next))
    {
      Load(_standby, next);
      if (!SameFile(_standby.Track, next))
      {
        StopActiveAtEnd();
        return;
      }
    }
    else if (next.EffectiveStart > TimeSpan.Zero && (_standby.Position - next.EffectiveStart).Duration() > TimeSpan.FromMilliseconds(100))
    {
      _standby.Seek(next.EffectiveStart);
    }

    try
    {
      // The incoming deck's own volume is saved and becomes the target of its fade-in, starting
      // from zero.
      _crossfadeActiveVolume = _active.Volume;
      _crossfadeStandbyVolume = _standby.Volume;
      _standby.Volume = 0f;
      _standby.EngineGain = 1f;
      _active.EngineGain = 1f;
      _standby.Play();
    }
    catch
    {
      StopActiveAtEnd();
      return;
    }

    var duration = durationOverride ?? EffectiveCrossfade;
    _active.FadeTo(0f, duration);
    _standby.FadeTo(_crossfadeStandbyVolume, duration);
    _crossfadeStarted = DateTime.UtcNow;
    _crossfading = true;
    _state = AutoPlayState.Crossfading;
    // A zero duration, as passed by Next, Previous and PlayFrom, swaps the decks at once.
    if (duration <= TimeSpan.Zero)
      FinishCrossfade();
  }

  private void FinishCrossfade()
  {
    // The outgoing deck is stopped and muted by engine gain before its saved volume is put back,
    // then it becomes the standby deck that PreloadNext loads.
    try { _active.Stop(); }
    catch { }
    _active.EngineGain = 0f;
    _active.Volume = _crossfadeActiveVolume;
    _standby.Volume = _crossfadeStandbyVolume;
    _standby.EngineGain = 1f;
    (_active, _standby) = (_standby, _active);
    _crossfading = false;
    _state = AutoPlayState.Playing;
    PreloadNext();
  }

  public void Dispose()
  {
    if (_disposed) return;
    // The flag is set outside the lock; Start, PlayFrom, PlayFromIndex, StopWithFade and Tick
    // check it.
    _disposed = true;
    lock (_gate) StopInternal();
    _timer.Dispose();
  }
}
