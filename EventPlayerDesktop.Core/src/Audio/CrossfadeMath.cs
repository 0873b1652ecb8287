/*
 * Gain curves for crossfading between an outgoing and an incoming source, with positions clamped
 * to 0–1, plus a per-sample linear ramp between two levels.
 */
namespace EventPlayerDesktop.Core.Audio;

public static class CrossfadeMath
{
    /// <summary>
    /// Cosine and sine keep the summed power constant, so at 0.5 both levels are about 0.707 rather
    /// than Linear's 0.5.
    /// </summary>
    public static (float OutgoingLevel, float IncomingLevel) EqualPower(double position)
    {
        double p = Math.Clamp(position, 0d, 1d);
        return ((float)Math.Cos(p * Math.PI / 2d), (float)Math.Sin(p * Math.PI / 2d));
    }

    public static (float OutgoingLevel, float IncomingLevel) Linear(double position)
    {
        double p = Math.Clamp(position, 0d, 1d);
        return ((float)(1d - p), (float)p);
    }

    /// <summary>
    /// Sample 0 yields from and sample samples-1 yields to; with one sample or fewer it jumps
    /// straight to the target.
    /// </summary>
    public static float Ramp(float from, float to, int sampleIndex, int samples)
    {
        if (samples <= 1)
        {
            return to;
        }
        var position = Math.Clamp(sampleIndex / (float)(samples - 1), 0f, 1f);
        return from + (to - from) * position;
    }
}
