/*
 * Passes audio through unchanged while keeping a mono history of it for a log-spaced spectrum
 * display. Read downmixes each frame into a ring buffer under a lock. GetBands copies the latest
 * samples under the same lock, then windows, transforms and bins them outside it.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace EventPlayerDesktop.Audio.Windows;

public sealed class SpectrumSampleProvider : ISampleProvider
{
    private const int FftSize = 2048;
    private const int FftPower = 11;

    private readonly ISampleProvider _source;
    /// <summary>
    /// Holds the latest 4096 mono samples, twice the FFT length; _write is the next slot, and
    /// _count stops growing once the ring is full.
    /// </summary>
    private readonly float[] _ring = new float[4096];
    private readonly float[] _bands;
    private int _write;
    private int _count;
    private readonly object _gate = new();

    public SpectrumSampleProvider(ISampleProvider source, int bandCount = 32)
    {
        _source = source;
        _bands = new float[Math.Max(1, bandCount)];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(Span<float> buffer)
    {
        var read = _source.Read(buffer);
        if (read <= 0) return read;
        var channels = Math.Max(1, WaveFormat.Channels);
        lock (_gate)
        {
            // Steps one whole frame at a time, so a trailing partial frame is ignored.
            for (var i = 0; i + channels - 1 < read; i += channels)
            {
                float sample = 0;
                if (channels == 1) sample = buffer[i];
                else
                {
                    // Averages each left/right pair, then averages the pairs, so stereo gives
                    // (L+R)/2; with an odd channel count above one, the last channel is left out.
                    var pairs = channels / 2;
                    for (var ch = 0; ch < pairs; ch++) sample += (buffer[i + ch * 2] + buffer[i + ch * 2 + 1]) * .5f;
                    sample /= pairs;
                }
                _ring[_write] = sample;
                _write = (_write + 1) % _ring.Length;
                if (_count < _ring.Length) _count++;
            }
        }
        return read;
    }

    public float[] GetBands()
    {
        float[] snapshot;
        lock (_gate)
        {
            snapshot = new float[Math.Min(_count, FftSize)];
            for (var i = 0; i < snapshot.Length; i++)
            {
                // Walks back snapshot.Length samples from _write so the copy runs oldest first;
                // adding the ring length keeps the index non-negative.
                var index = (_write - snapshot.Length + i + _ring.Length) % _ring.Length;
                snapshot[i] = _ring[index];
            }
        }

        var fft = new Complex[FftSize];
        for (var i = 0; i < FftSize; i++)
        {
            // With fewer than 2048 collected samples, the rest is zero-padded; each sample is
            // scaled by a Hann window.
            var sampleValue = i < snapshot.Length ? snapshot[i] : 0f;
            var window = .5f - .5f * MathF.Cos(2f * MathF.PI * i / (FftSize - 1));
            fft[i].X = sampleValue * window;
            fft[i].Y = 0f;
        }
        FastFourierTransform.FFT(true, FftPower, fft);

        var result = new float[_bands.Length];
        var sampleRate = WaveFormat.SampleRate;
        var nyquist = sampleRate / 2d;
        var fmin = 20d;
        var fmax = Math.Min(20000d, nyquist);
        for (var band = 0; band < _bands.Length; band++)
        {
            // Band edges are spaced logarithmically from 20 Hz up to 20 kHz or Nyquist, whichever
            // is lower. Example at 48 kHz with 32 bands: band 0 spans 20 to about 24.8 Hz, which
            // maps to bins 0 and 1, so start is clamped to 1 and start and end are both 1.
            var f0 = fmin * Math.Pow(fmax / fmin, (double)band / _bands.Length);
            var f1 = fmin * Math.Pow(fmax / fmin, (band + 1d) / _bands.Length);
            var start = Math.Clamp((int)(f0 / nyquist * FftSize / 2), 1, FftSize / 2 - 1);
            var end = Math.Clamp((int)(f1 / nyquist * FftSize / 2), start, FftSize / 2 - 1);
            var power = 0f;
            for (var bin = start; bin <= end; bin++)
            {
                var re = fft[bin].X;
                var im = fft[bin].Y;
                // A band takes the magnitude of its strongest bin, not the sum of its bins.
                power = Math.Max(power, MathF.Sqrt(re * re + im * im));
            }
            var db = 20f * MathF.Log10(Math.Max(power, .00001f));
            // Maps -58 dB..0 dB onto 0..1; for example, a magnitude of 0.1 (-20 dB) gives about
            // 0.66.
            var normalized = Math.Clamp((db + 58f) / 58f, 0f, 1f);
            // A band can rise at once but falls by at most 28% per call, which makes the display
            // decay.
            _bands[band] = Math.Max(normalized, _bands[band] * .72f);
            result[band] = _bands[band];
        }
        return result;
    }

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
}
