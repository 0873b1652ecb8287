/*
 * Each Load builds a fresh decode chain and swaps it in under the lock. After that, Play, Pause,
 * Stop, Seek and SetLoop move the shared reader, and each returns early while nothing is loaded.
 * The same lock object is handed to the DeckSampleProvider the mixer reads from, so repositioning
 * the reader and swapping sources go through the one lock. Looping is driven from two other
 * threads: the 20 ms timer calls LoopTick, and the provider calls RestartLoopAtEnd when its source
 * runs dry. Overview peaks are built on a thread-pool task with a per-Load cancellation token.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Library;
using EventPlayerDesktop.Core.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EventPlayerDesktop.Audio.Windows;

/// <summary>
/// One playback deck: decode chain is AudioFileReader → resample to the engine rate →
/// mono-to-stereo → tone EQ → pumped by the mixer through <see cref="DeckSampleProvider"/>
/// (volume / fade / meter taps). Loop has two arms: a 20 ms timer that jumps back to the loop
/// start once the playhead passes the loop end, and the end-of-track path, so a loop whose end
/// marker sits at (or within 50 ms of) the track end restarts cleanly too.
/// </summary>
public sealed class WasapiDeck : IDeck
{
    private readonly DeckSampleProvider _provider;
    private readonly int _sampleRate;
    /// <summary>
    /// Fires every 20 ms on a thread-pool thread from construction until Dispose, whether or not a
    /// track is loaded.
    /// </summary>
    private readonly System.Threading.Timer _loopTimer;
    private AudioFileReader? _reader;
    private ToneSampleProvider? _tone;
    /// <summary>
    /// Used only by RestartLoopAtEnd: a loop end up to 50 ms before the track end counts as sitting
    /// at the end.
    /// </summary>
    private static readonly TimeSpan LoopEndTolerance = TimeSpan.FromMilliseconds(50);
    private TrackInfo? _track;
    private DeckPlaybackState _state;
    private TimeSpan _loopStart, _loopEnd;
    private bool _loopEnabled;
    private bool _disposed;
    // Background-built overview waveform: filled once ready; redone per Load.
    private volatile float[]? _waveformPeaks;
    private CancellationTokenSource? _waveformCts;
    /// <summary>
    /// Guards the reader, loop fields and state, and is shared with _provider.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Tone knob values live on the deck so they survive Load and are applied to each new
    /// ToneSampleProvider.
    /// </summary>
    private float _toneLow = 0.5f;
    private float _toneHigh = 0.5f;

    public WasapiDeck(int index, int sampleRate = 48000)
    {
        Index = index;
        _sampleRate = sampleRate;
        var format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        _provider = new DeckSampleProvider(_gate, format);
        // At end-of-track, the mixer thread asks whether the loop restarts.
        _provider.OnEndOfStream = RestartLoopAtEnd;
        _loopTimer = new System.Threading.Timer(_ => LoopTick(), null, 20, 20);
    }

    public ISampleProvider Output => _provider;
    public int Index { get; }
    public DeckPlaybackState State
    {
        get
        {
            // Reading State can change it: a Playing deck whose provider reports Ended is switched
            // to Ended here, without taking the lock.
            if (_state == DeckPlaybackState.Playing && _provider.Ended)
                _state = DeckPlaybackState.Ended;
            return _state;
        }
    }
    public TrackInfo? Track => _track;
    public TimeSpan Position
    {
        get { lock (_gate) return _reader?.CurrentTime ?? TimeSpan.Zero; }
    }
    public TimeSpan Duration
    {
        get { lock (_gate) return _reader?.TotalTime ?? TimeSpan.Zero; }
    }
    public TimeSpan LoopStart
    {
        get { lock (_gate) return _loopStart; }
    }
    public TimeSpan LoopEnd
    {
        get { lock (_gate) return _loopEnd; }
    }
    public bool IsLooping
    {
        get { lock (_gate) return _loopEnabled; }
    }
    public float PeakLevel => _provider.PeakLevel;
    public float RmsLevel => _provider.RmsLevel;
    /// <summary>Precomputed overview waveform (0..1 per ~equal-time bucket); a neutral placeholder until the background build finishes.</summary>
    public float[]? WaveformPeaks => _waveformPeaks;

    public int CopySpectrumSamples(Span<float> destination, out long frame) =>
        _provider.CopySpectrumSamples(destination, out frame);
    public float Volume
    {
        get => _provider.Volume;
        set => _provider.Volume = value;
    }

    public float BalanceGain
    {
        get => _provider.BalanceGain;
        set => _provider.BalanceGain = value;
    }

    public float EngineGain
    {
        get => _provider.EngineGain;
        set => _provider.EngineGain = value;
    }

    public float ToneLow
    {
        get => _toneLow;
        set
        {
            // Before the first Load, _tone is null, so the value is only stored and is applied
            // when Load builds the chain.
            _toneLow = Math.Clamp(value, 0f, 1f);
            if (_tone is not null) _tone.Low = _toneLow;
        }
    }

    public float ToneHigh
    {
        get => _toneHigh;
        set
        {
            _toneHigh = Math.Clamp(value, 0f, 1f);
            if (_tone is not null) _tone.High = _toneHigh;
        }
    }

    public void Load(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("File path is empty.", nameof(filePath));
        if (!File.Exists(filePath)) throw new FileNotFoundException("Audio file not found.", filePath);
        // Cancels the previous track's peak build so its late results cannot overwrite this
        // track's overview; the task captures its own cts.
        _waveformCts?.Cancel();
        _waveformCts?.Dispose();
        var cts = _waveformCts = new CancellationTokenSource();
        _waveformPeaks = Enumerable.Repeat(0.1f, WaveformPeakBuilder.DefaultBucketCount).ToArray();      // neutral placeholder until the build lands

        AudioFileReader reader;
        try
        {
            reader = new AudioFileReader(filePath);
        }
        catch (Exception ex)
        {
            // Only the state changes here; the previously loaded reader and source stay attached.
            _state = DeckPlaybackState.Error;
            throw new InvalidOperationException($"Cannot open audio file '{Path.GetFileName(filePath)}'. WAV/MP3/AIFF are supported; FLAC/OGG/Opus/M4A need the FFmpeg decode layer.", ex);
        }
        ISampleProvider chain = reader;
        // Resamples only on a rate mismatch, e.g. a 44100 Hz file on a 48000 Hz engine.
        if (chain.WaveFormat.SampleRate != _sampleRate)
            chain = new WdlResamplingSampleProvider(chain, _sampleRate);
        if (chain.WaveFormat.Channels == 1)
            chain = new MonoToStereoSampleProvider(chain);
        // After mono is upmixed, any other layout, such as 6 channels, is rejected. The reader is
        // disposed because it was never handed over.
        if (chain.WaveFormat.Channels != 2)
        {
            reader.Dispose();
            throw new InvalidOperationException($"Only mono/stereo sources are supported (got {chain.WaveFormat.Channels} channels).");
        }
        // The check above guarantees the stereo input ToneSampleProvider's constructor demands.
        // Knobs at 0.5 match its defaults, so no coefficients are rebuilt.
        var tone = new ToneSampleProvider(chain) { Low = _toneLow, High = _toneHigh };

        // Tags and track info are read before taking the lock, so file I/O does not hold up the
        // mixer.
        var meta = AudioTagReader.Read(filePath);
        var fileInfo = new TrackInfo(filePath,
            meta.Title ?? Path.GetFileNameWithoutExtension(filePath), meta.Artist, meta.Album,
            reader.TotalTime);

        // The reader, source, tone and track are swapped together, so the provider never pairs the
        // new source with the old reader. The loop is cleared and the state reset to Loaded.
        lock (_gate)
        {
            _reader?.Dispose();
            _reader = reader;
            _provider.SetSource(tone);
            _tone = tone;
            _track = fileInfo;
            _loopStart = TimeSpan.Zero;
            _loopEnd = TimeSpan.Zero;
            _loopEnabled = false;
            _state = DeckPlaybackState.Loaded;
        }

        // Decode overview peaks OUTSIDE the lock (own second file instance); publish the best-so-far
        // as the build progresses so the overview fills in during long files.
        _ = Task.Run(() =>
        {
            try
            {
                // The callback checks the captured token rather than the field, so a build
                // superseded by a newer Load stops publishing.
                var final = WaveformPeakBuilder.Build(filePath, WaveformPeakBuilder.DefaultBucketCount, cts.Token, (partial, _) =>
                {
                    if (!cts.IsCancellationRequested) _waveformPeaks = partial;
                });
                if (!cts.IsCancellationRequested) _waveformPeaks = final;
            }
            catch (OperationCanceledException) { }
            catch { /* cosmetic — the seekbar falls back to the neutral placeholder */ }
        }, cts.Token);
    }

    /// <summary>
    /// Polls every 20 ms, so playback can run past the loop end by up to about one tick before
    /// jumping back.
    /// </summary>
    private void LoopTick()
    {
        if (_disposed) return;
        lock (_gate)
        {
            if (!_loopEnabled || _reader is null || _state != DeckPlaybackState.Playing) return;
            // A cleared loop has start and end both zero, so it never jumps.
            if (_loopEnd <= _loopStart || _reader.CurrentTime < _loopEnd) return;

            _reader.CurrentTime = _loopStart;
            // Every reposition in this class is followed by Rewind on the provider.
            _provider.Rewind();
        }
    }

    public void Play()
    {
        lock (_gate)
        {
            if (_reader is null) return;
            // Play on a finished track starts again from zero rather than at the end.
            if (_state == DeckPlaybackState.Ended || _provider.Ended)
            {
                _reader.CurrentTime = TimeSpan.Zero;
                _provider.Rewind();
            }
            _provider.Playing = true;
            _state = DeckPlaybackState.Playing;
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_state != DeckPlaybackState.Playing) return;
            _provider.Playing = false;
            _state = DeckPlaybackState.Paused;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _provider.Playing = false;
            if (_reader is not null) _reader.CurrentTime = TimeSpan.Zero;
            _provider.Rewind();
            // Stop keeps the track loaded at zero, or reports Empty when nothing was ever loaded.
            _state = _reader is null ? DeckPlaybackState.Empty : DeckPlaybackState.Loaded;
        }
    }

    public void Seek(TimeSpan position)
    {
        lock (_gate)
        {
            if (_reader is null) return;
            var clamped = position < TimeSpan.Zero ? TimeSpan.Zero : position > _reader.TotalTime ? _reader.TotalTime : position;
            _reader.CurrentTime = clamped;
            _provider.Rewind();
            // Seeking an ended deck leaves it Paused at the new position.
            if (_state == DeckPlaybackState.Ended) _state = DeckPlaybackState.Paused;
        }
    }

    public void FadeTo(float target, TimeSpan duration) => _provider.FadeTo(target, duration);

    public void SetLoop(TimeSpan start, TimeSpan end)
    {
        lock (_gate)
        {
            if (_reader is null) return;
            var total = _reader.TotalTime;
            var s = Clamp(start, total);
            var e = Clamp(end, total);
            // Both ends are clamped first. A 10 s to 500 s request on a 200 s track becomes 10 s
            // to 200 s, while 250 s to 300 s clamps to 200 s to 200 s and throws.
            if (e <= s) throw new ArgumentException("Loop end must be greater than loop start.", nameof(end));
            _loopStart = s;
            _loopEnd = e;
            _loopEnabled = true;
            // A playhead outside the new loop jumps to its start; one inside keeps playing and
            // loops when it reaches the end.
            if (_reader.CurrentTime < s || _reader.CurrentTime >= e)
            {
                _reader.CurrentTime = s;
                _provider.Rewind();
            }
        }
    }

    public void ClearLoop()
    {
        lock (_gate)
        {
            _loopStart = TimeSpan.Zero;
            _loopEnd = TimeSpan.Zero;
            _loopEnabled = false;
        }
    }

    /// <summary>
    /// Runs on the mixer thread without taking the lock; returning true tells the provider playback
    /// continues. Example: on a 180 s track, a loop of 30 s to 179.97 s passes the 179.95 s
    /// threshold and seeks to 30 s. A loop of 30 s to 120 s returns false and is left to LoopTick.
    /// </summary>
    private bool RestartLoopAtEnd()
    {
        if (_disposed) return false;
        if (!_loopEnabled || _reader is null) return false;

        var total = _reader.TotalTime;
        if (total <= TimeSpan.Zero) return false;

        var loopStart = _loopStart > TimeSpan.Zero ? _loopStart : TimeSpan.Zero;
        var loopEnd = _loopEnd > loopStart ? _loopEnd : total;
        if (loopEnd < total - LoopEndTolerance) return false;

        // A loop start at or past the end would immediately end again, so it falls back to zero.
        _reader.CurrentTime = loopStart < total ? loopStart : TimeSpan.Zero;
        _provider.Rewind();
        _state = DeckPlaybackState.Playing;
        return true;
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan total) =>
        value < TimeSpan.Zero ? TimeSpan.Zero : value > total ? total : value;

    public void Dispose()
    {
        // Set first, so a timer tick or end-of-stream callback already in flight returns early.
        _disposed = true;
        _loopTimer.Dispose();
        _waveformCts?.Cancel();
        _waveformCts?.Dispose();
        lock (_gate)
        {
            // The source is detached from the mixer before its reader is disposed.
            _provider.SetSource(null);
            _reader?.Dispose();
            _reader = null;
            _tone = null;
            _state = DeckPlaybackState.Empty;
            _loopEnabled = false;
            _waveformPeaks = null;
        }
    }
}
