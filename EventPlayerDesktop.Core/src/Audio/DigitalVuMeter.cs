/*
 * Drives a stereo meter from per-frame RMS and peak amplitudes. Each Update call runs both
 * channels through the same ballistics: smoothed RMS for the bar, a decaying transient peak
 * feeding a held peak marker, and a timed clip flag. The state persists between calls, so calls
 * should come once per display frame with the real elapsed time.
 */
namespace EventPlayerDesktop.Core.Audio;

public readonly record struct DigitalMeterChannel(float VuLevel, float PeakHoldLevel, bool Clipping);

public readonly record struct DigitalMeterFrame(
    DigitalMeterChannel Left,
    DigitalMeterChannel Right);

public sealed class DigitalVuMeter
{
    /// <summary>
    /// The VU scale places 0 VU at -18 dBFS and maps -48 to +12 VU onto the 0–1 display range, with
    /// a -2 dB display offset.
    /// </summary>
    private const float ZeroVuDbfs = -18f;
    private const float MinVuDb = -48f;
    private const float MaxVuDb = 12f;
    private const float DisplayGainDb = -2f;
    private const float AttackMs = 4f;
    private const float ReleaseMs = 40f;
    private const float PeakHoldMs = 500f;
    private const float PeakReleaseDbPerSec = 24f;
    private const float ClipDbfs = -0.3f;
    private const float ClipHoldMs = 300f;
    private const float SilenceDbfs = -90f;

    private readonly ChannelState _left = new();
    private readonly ChannelState _right = new();

    public DigitalMeterFrame Update(
        float leftRms,
        float rightRms,
        float leftPeak,
        float rightPeak,
        double deltaMs)
    {
        // Elapsed time below 1 ms, including zero or negative values, counts as 1 ms so the
        // smoothing and hold timers always advance.
        var elapsedMs = (float)Math.Max(1d, deltaMs);
        return new DigitalMeterFrame(
            _left.Update(leftRms, leftPeak, elapsedMs),
            _right.Update(rightRms, rightPeak, elapsedMs));
    }

    private sealed class ChannelState
    {
        private float _vuLevel;
        private float _peakHoldVuDb = float.NegativeInfinity;
        private float _transientPeakVuDb = float.NegativeInfinity;
        private float _peakHoldRemainingMs;
        private float _clipHoldRemainingMs;
        private float _transientPeakDecayRate;

        public DigitalMeterChannel Update(float rms, float peak, float deltaMs)
        {
            var rmsDb = AmplitudeToDbfs(rms);
            var peakDb = AmplitudeToDbfs(peak);
            // An RMS of 0.125 is about -18 dBFS, which gives -2 VU dB and a level of (46/60),
            // about 0.77.
            var targetVu = VuDbToLevel(rmsDb - ZeroVuDbfs + DisplayGainDb);
            var isAttack = targetVu > _vuLevel;
            // The bar rises with a 4 ms time constant and falls with a 40 ms one, so at 16 ms per
            // frame it moves about 98% of the gap going up and about 33% going down.
            var coefficient = SmoothingCoefficient(deltaMs, isAttack ? AttackMs : ReleaseMs);
            _vuLevel += (targetVu - _vuLevel) * coefficient;
            _vuLevel = Math.Clamp(_vuLevel, 0f, 1f);

            var instantPeakVuDb = peakDb - ZeroVuDbfs + DisplayGainDb;
            if (instantPeakVuDb > _transientPeakVuDb)
            {
                _transientPeakVuDb = instantPeakVuDb;
                _transientPeakDecayRate = 0f;
            }
            else
            {
                // The decay rate grows by 0.5 for each second the signal stays below the
                // transient, so the fall accelerates the longer it lasts.
                _transientPeakDecayRate += 0.5f * (deltaMs / 1000f);
                var transientRelease = _transientPeakDecayRate * PeakReleaseDbPerSec * (deltaMs / 1000f);
                _transientPeakVuDb = Math.Max(
                    instantPeakVuDb,
                    _transientPeakVuDb - transientRelease);
            }

            var targetPeakVuDb = Math.Max(instantPeakVuDb, _transientPeakVuDb);
            // Any peak at or above the held value refreshes the 500 ms hold. Because the held
            // value starts at negative infinity, the first update always takes it.
            if (targetPeakVuDb >= _peakHoldVuDb)
            {
                _peakHoldVuDb = targetPeakVuDb;
                _peakHoldRemainingMs = PeakHoldMs;
            }
            else if (_peakHoldRemainingMs > 0f)
            {
                // Only the part of this update that runs past the remaining hold decays the
                // marker: with 10 ms left and a 16 ms frame, it falls 6 ms × 24 dB/s ≈ 0.14 dB.
                var holdElapsed = Math.Max(0f, deltaMs - _peakHoldRemainingMs);
                _peakHoldRemainingMs = Math.Max(0f, _peakHoldRemainingMs - deltaMs);
                if (holdElapsed > 0f)
                {
                    _peakHoldVuDb = Math.Max(
                        targetPeakVuDb,
                        _peakHoldVuDb - PeakReleaseDbPerSec * (holdElapsed / 1000f));
                }
            }
            else
            {
                _peakHoldVuDb = Math.Max(
                    targetPeakVuDb,
                    _peakHoldVuDb - PeakReleaseDbPerSec * (deltaMs / 1000f));
            }

            // A peak at or above -0.3 dBFS lights the clip flag for 300 ms after its last
            // occurrence.
            if (peakDb >= ClipDbfs)
            {
                _clipHoldRemainingMs = ClipHoldMs;
            }
            else if (_clipHoldRemainingMs > 0f)
            {
                _clipHoldRemainingMs = Math.Max(0f, _clipHoldRemainingMs - deltaMs);
            }

            return new DigitalMeterChannel(
                _vuLevel,
                VuDbToLevel(Math.Max(_peakHoldVuDb, MinVuDb)),
                _clipHoldRemainingMs > 0f);
        }

        private static float AmplitudeToDbfs(float value)
        {
            var amplitude = Math.Clamp(value, 0f, 1f);
            // Input is clamped to 0–1, and near-silent input maps to -90 dBFS instead of taking
            // the log of zero.
            return amplitude <= 0.000001f
                ? SilenceDbfs
                : 20f * MathF.Log10(amplitude);
        }

        /// <summary>
        /// The one-pole coefficient 1 - e^(-dt/τ) stays correct whatever the frame time, and a time
        /// constant below 1 ms counts as 1 ms.
        /// </summary>
        private static float SmoothingCoefficient(float deltaMs, float timeMs) =>
            Math.Clamp(1f - MathF.Exp(-(deltaMs / Math.Max(1f, timeMs))), 0f, 1f);

        private static float VuDbToLevel(float vuDb)
        {
            if (!float.IsFinite(vuDb))
            {
                return 0f;
            }
            return Math.Clamp((vuDb - MinVuDb) / (MaxVuDb - MinVuDb), 0f, 1f);
        }
    }
}
