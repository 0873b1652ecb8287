/*
 * Turns a 0–200 balance, centred at 100, into per-side gains that stay at 1 on the favoured side
 * and fall toward 0 on the other.
 */
namespace EventPlayerDesktop.Core.Audio;

public static class BalanceMath
{
    public static float LeftFactor(float balance)
    {
        float clamped = Math.Clamp(balance, 0f, 200f);
        // Balance 150 gives left 0.5 and right 1, while 50 gives left 1 and right 0.5.
        float leftPercent = Math.Min(100f + (100f - clamped), 100f);
        return leftPercent / 100f;
    }

    public static float RightFactor(float balance)
    {
        float clamped = Math.Clamp(balance, 0f, 200f);
        float rightPercent = Math.Min(clamped, 100f);
        return rightPercent / 100f;
    }
}
