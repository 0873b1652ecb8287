using System;
using NAudio.Dsp;
using NAudio.Wave;

namespace EventPlayerDesktop.Audio.Windows;

/// <summary>
/// Two-band tone control for one deck: a stereo low-shelf at <see cref="LowShelfHz"/> and a stereo
/// high-shelf at <see cref="HighShelfHz"/>, each sweeping ±15 dB across the normalized knob
/// position (0.5 = flat). Coefficient changes swap in a fresh <see cref="FilterSet"/> atomically,
/// so the audio thread either uses the old set or the new one — never a half-updated one.
/// </summary>
public sealed class ToneSampleProvider : ISampleProvider
{
    public const float LowShelfHz = 250;
    public const float HighShelfHz = 4000;
    public const float ShelfSlope = 0.707f;

    private readonly ISampleProvider _source;
    private FilterSet _filters;
    private float _low = 0.5f;
    private float _high = 0.5f;

    public ToneSampleProvider(ISampleProvider source)
    {
        _source = source;
        if (source.WaveFormat.Channels != 2)
            throw new ArgumentException("Tone EQ requires a stereo source.", nameof(source));
        // Zero dB on both bands yields the shared flat set, so a new provider costs nothing until
        // a knob moves off centre.
        _filters = Build(0, 0);
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Normalized knob position 0..1 (0.5 flat); updates rebuild the shelf coefficients and swap atomically.</summary>
    public float Low
    {
        get => _low;
        set
        {
            var v = Math.Clamp(value, 0f, 1f);
            // Changes under 0.0001 are ignored so a jittering knob does not rebuild four filters
            // on every tiny step.
            if (Math.Abs(v - _low) < 0.0001f) return;
            _low = v;
            // A fresh set replaces the old one, so its biquads start with empty history and a
            // brief click on a big jump is possible.
            Volatile.Write(ref _filters, Build(GainDb(_low), GainDb(_high)));
        }
    }

    public float High
    {
        get => _high;
        set
        {
            var v = Math.Clamp(value, 0f, 1f);
            if (Math.Abs(v - _high) < 0.0001f) return;
            _high = v;
            Volatile.Write(ref _filters, Build(GainDb(_low), GainDb(_high)));
        }
    }

    public int Read(Span<float> buffer)
    {
        var count = _source.Read(buffer);
        if (count <= 0) return count;

        // Reads the set once per buffer, so every sample in this buffer goes through the same
        // coefficients even if a knob moves mid-loop.
        var f = Volatile.Read(in _filters);
        // The flat set holds null filters, so this early return is required, not just a shortcut.
        if (f.IsFlat) return count;

        // Walks interleaved left/right pairs; an odd trailing sample, if any, passes through
        // unfiltered.
        for (var i = 0; i + 1 < count; i += 2)
        {
            // Each channel has its own filter instances because biquads keep per-stream state;
            // sharing one across channels would mix their histories.
            var left = f.HighLeft.Transform(f.LowLeft.Transform(buffer[i]));
            var right = f.HighRight.Transform(f.LowRight.Transform(buffer[i + 1]));
            buffer[i] = left;
            buffer[i + 1] = right;
        }
        return count;
    }

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    /// <summary>Immutable per-channel shelf pair; rebuilt only on coefficient change. A "flat" instance skips the filter loop entirely.</summary>
    private sealed record FilterSet(
        BiQuadFilter LowLeft, BiQuadFilter LowRight, BiQuadFilter HighLeft, BiQuadFilter HighRight,
        bool IsFlat)
    {
        public static readonly FilterSet Flat = new(null!, null!, null!, null!, true);
    }

    private FilterSet Build(float lowDb, float highDb)
    {
        if (Math.Abs(lowDb) < 0.001f && Math.Abs(highDb) < 0.001f)
            return FilterSet.Flat;
        var rate = WaveFormat.SampleRate;
        return new FilterSet(
            BiQuadFilter.LowShelf(rate, LowShelfHz, ShelfSlope, lowDb),
            BiQuadFilter.LowShelf(rate, LowShelfHz, ShelfSlope, lowDb),
            BiQuadFilter.HighShelf(rate, HighShelfHz, ShelfSlope, highDb),
            BiQuadFilter.HighShelf(rate, HighShelfHz, ShelfSlope, highDb),
            IsFlat: false);
    }

    /// <summary>
    /// Maps 0..1 to -15..+15 dB: 0.5 gives 0, 0.75 gives +7.5, 1.0 gives +15.
    /// </summary>
    private static float GainDb(float normalized) => (normalized - 0.5f) * 30f;
}
