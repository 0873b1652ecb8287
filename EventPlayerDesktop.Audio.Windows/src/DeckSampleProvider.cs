/*
 * Wraps one deck's sample source for the mixer, with all state guarded by a lock object that the
 * creator supplies and can share. Each Read applies transport volume × balance × engine gain with
 * an optional linear fade, feeds the spectrum buffer with the pre-gain samples, and updates peak
 * and RMS meters. When no source is set, the deck is paused or ended, or the source runs dry and
 * the end-of-stream callback does not refill it, Read writes silence. Read always reports a full
 * buffer, so the consumer never sees a short read. SetSource resets playback to stopped, and
 * Rewind only clears the ended flag.
 */
using System;
using EventPlayerDesktop.Core.Audio;
using NAudio.Wave;

namespace EventPlayerDesktop.Audio.Windows;

public sealed class DeckSampleProvider(object gate, WaveFormat waveFormat) : ISampleProvider
{
    private readonly object _gate = gate;
    private ISampleProvider? _source;
    private volatile bool _playing;
    private volatile bool _ended;
    private volatile float _peak;
    private volatile float _rms;
    /// <summary>
    /// Per-frame volume change and the number of frames left in the current fade.
    /// </summary>
    private float _fadeStep;
    private int _fadeRemaining;
    /// <summary>
    /// Called when the source returns nothing. Returning true makes Read try the source once more
    /// in the same call.
    /// </summary>
    private volatile Func<bool>? _onEndOfStream;
    private readonly SpectrumRingBuffer _spectrum = new();
    private float _volume = 0.8f;
    private float _balanceGain = 1f;
    private float _engineGain = 1f;

    public WaveFormat WaveFormat { get; } = waveFormat;

    public bool Playing
    {
        get => _playing;
        set => _playing = value;
    }

    public bool Ended => _ended;
    public Func<bool>? OnEndOfStream
    {
        get => _onEndOfStream;
        set => _onEndOfStream = value;
    }
    public float PeakLevel => _peak;
    public float RmsLevel => _rms;

    /// <summary>Transport volume (0..1); engine balance is a separate multiplier — see <see cref="BalanceGain"/>.</summary>
    public float Volume
    {
        get => _volume;
        // A direct volume set also cancels any running fade, so a later ramp step cannot overwrite
        // it.
        set { lock (_gate) { _volume = Math.Clamp(value, 0f, 1f); _fadeRemaining = 0; } }
    }

    /// <summary>Set by the engine (not user-facing). Kept separate from <see cref="Volume"/> so that
    /// changing it does not cancel an in-progress fade.</summary>
    public float BalanceGain
    {
        get => _balanceGain;
        set => _balanceGain = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>Additional engine-level gain multiplier (0..1).</summary>
    public float EngineGain
    {
        get => _engineGain;
        set => _engineGain = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>Cancels any in-flight ramp and starts a new one from the current <c>_volume</c> towards
    /// <paramref name="target"/>; a non-positive duration jumps to the target immediately.</summary>
    public void FadeTo(float target, TimeSpan duration)
    {
        lock (_gate)
        {
            var clamped = Math.Clamp(target, 0f, 1f);
            if (duration <= TimeSpan.Zero)
            {
                _volume = clamped;
                _fadeRemaining = 0;
                return;
            }
            // The count is in frames, because the stereo loop steps once per frame. Example: 0.5 s
            // at 48000 Hz gives 24000 steps, and fading from 0.8 to 0.2 gives a step of −0.6/24000
            // = −0.000025. The minimum of 1 lets very short durations still move in one step.
            var samples = Math.Max(1, (int)(duration.TotalSeconds * WaveFormat.SampleRate));
            _fadeStep = (clamped - _volume) / samples;
            _fadeRemaining = samples;
        }
    }

    public void SetSource(ISampleProvider? source)
    {
        lock (_gate)
        {
            // Only sample rate and channel count are checked, and a null source is allowed so the
            // deck can be cleared.
            if (source is not null && (source.WaveFormat.SampleRate != WaveFormat.SampleRate || source.WaveFormat.Channels != WaveFormat.Channels))
                throw new ArgumentException($"Source format {source.WaveFormat} does not match {WaveFormat}.", nameof(source));
            _source = source;
            // A newly set source starts paused and not ended until the caller sets Playing.
            _playing = false;
            _ended = false;
        }
    }

    public void Rewind()
    {
        // Only the ended flag is cleared. The source position and Playing are left untouched.
        lock (_gate) _ended = false;
    }

    public int CopySpectrumSamples(Span<float> destination, out long frame) =>
        _spectrum.CopyRecent(destination, out frame);

    public int Read(Span<float> buffer)
    {
        lock (_gate)
        {
            if (_source is null || !_playing || _ended)
            {
                // While silent, the meters fall by 10% per buffer instead of dropping straight to
                // zero.
                _peak *= 0.9f;
                _rms *= 0.9f;
                buffer.Clear();
                return buffer.Length;
            }
            var read = _source.Read(buffer);
            if (read <= 0 && (_onEndOfStream?.Invoke() ?? false)) read = _source.Read(buffer);
            if (read <= 0)
            {
                _ended = true;
                _playing = false;
                _peak *= 0.9f;
                _rms *= 0.9f;
                buffer.Clear();
                return buffer.Length;
            }

            // The spectrum sees the samples before volume, balance and fade are applied.
            _spectrum.Append(buffer[..read], WaveFormat.Channels, read);

            var hasFade = _fadeRemaining > 0;
            if (WaveFormat.Channels == 2)
            {
                // Advance the ramp one step per frame, not per channel sample.
                for (var i = 0; i + 1 < read; i += 2)
                {
                    float gain;
                    // Gain is recomputed for every frame so that fade steps take effect inside the
                    // buffer.
                    lock (_gate) gain = _volume * _balanceGain * _engineGain;
                    buffer[i] *= gain;
                    buffer[i + 1] *= gain;
                    if (!hasFade) continue;
                    lock (_gate)
                    {
                        // When the ramp ends mid-buffer, the remaining frames keep the final
                        // volume.
                        if (_fadeRemaining <= 0) continue;
                        _volume = Math.Clamp(_volume + _fadeStep, 0f, 1f);
                        _fadeRemaining--;
                    }
                }
            }
            else
            {
                var gain = _volume * _balanceGain * _engineGain;
                // At exactly unity gain the multiply loop is skipped.
                if (gain != 1f)
                    for (var i = 0; i < read; i++) buffer[i] *= gain;
            }

            // A short read is padded with silence because the method still returns the full
            // length.
            if (read < buffer.Length) buffer[read..].Clear();
            var peak = 0f;
            var squared = 0d;
            for (var i = 0; i < read; i++)
            {
                var sample = buffer[i];
                var magnitude = Math.Abs(sample);
                if (magnitude > peak) peak = magnitude;
                squared += sample * sample;
            }
            // Peak falls 2% per buffer unless a higher sample arrives. RMS is taken from this
            // buffer alone, divided by the samples actually read.
            _peak = Math.Max(peak, _peak * 0.98f);
            _rms = (float)Math.Sqrt(squared / read);
            return buffer.Length;
        }
    }

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
}
