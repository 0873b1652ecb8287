using System;

namespace EventPlayerDesktop.Core.Audio
{
    /// <summary>
    /// Zero-allocation scalar FFT + log-band + attack/release analyzer.
    /// </summary>
    public sealed class SpectrumAnalyzer
    {
        /// <summary>Bars attack 0.55 (fast rise for transients).</summary>
        private const float Attack = 0.55f;
        /// <summary>Bars release 0.12 (slow release, no flicker).</summary>
        private const float Release = 0.12f;
        /// <summary>dB floor: -70 dB maps to 0.</summary>
        private const float DbFloor = -70f;
        /// <summary>dB ceiling: -10 dB maps to 1 (60 dB dynamic range).</summary>
        private const float DbCeil = -10f;

        private readonly int _fftSize;
        private readonly float[] _window;
        private readonly float[] _re, _im, _mag;
        private readonly int[] _bandEdges;
        private readonly float[] _raw;

        /// <summary>
        /// Throws when bands is zero or negative, or fftSize is not a positive power of two; the
        /// radix-2 loops below depend on the power of two.
        /// </summary>
        public SpectrumAnalyzer(int bands = 32, int fftSize = 1024)
        {
            if (bands <= 0) throw new ArgumentOutOfRangeException(nameof(bands));
            if (fftSize <= 0 || (fftSize & (fftSize - 1)) != 0)
                throw new ArgumentException("fftSize must be a power of two.", nameof(fftSize));

            BandCount = bands;
            _fftSize = fftSize;
            Bars = new float[bands];
            _window = new float[fftSize];
            _re = new float[fftSize];
            _im = new float[fftSize];
            // Only the first n/2 bins are kept, because a real input gives a mirrored upper half.
            _mag = new float[fftSize / 2];
            _bandEdges = new int[bands + 1];
            _raw = new float[bands];

            // Hann window.
            for (int i = 0; i < fftSize; i++)
                _window[i] = 0.5f - 0.5f * MathF.Cos(2f * MathF.PI * i / (fftSize - 1));

            BuildBandEdges();
        }

        public int BandCount { get; }

        /// <summary>The displayed values (0..1), updated by <see cref="Analyze"/>.</summary>
        public float[] Bars { get; }

        /// <summary>
        /// Compute one frame's bar values into <see cref="Bars"/>.
        /// <paramref name="count"/> is the number of samples copied into
        /// <paramref name="samples"/>. Missing/zero input still applies
        /// release decay, so the bars fall smoothly to empty when idle.
        /// </summary>
        public void Analyze(ReadOnlySpan<float> samples, int count, int sampleRate)
        {
            int n = _fftSize;
            // frames is count capped by the span length and the FFT size; with count 1500 and n
            // 1024, frames is 1024 and leftPad is 476, so the newest 1024 samples are used.
            int frames = Math.Clamp(count, 0, Math.Min(samples.Length, n));
            int leftPad = Math.Max(count - frames, 0);

            // Window the most recent FFT frame; missing history is zero padded.
            for (int i = 0; i < n; i++)
            {
                // The bounds check keeps a count larger than the span from reading past its end.
                float v = i < frames && leftPad + i < samples.Length ? samples[leftPad + i] : 0f;
                _re[i] = v * _window[i];
                _im[i] = 0f;
            }

            // Radix-2 FFT without allocation. n is a power of two by ctor contract.
            int j = 0;
            for (int i = 1; i < n; i++)
            {
                int bit = n >> 1;
                while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
                j |= bit;
                if (i < j) { (_re[i], _re[j]) = (_re[j], _re[i]); (_im[i], _im[j]) = (_im[j], _im[i]); }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                // Twiddle step for this stage; it is rotated forward per butterfly, not recomputed
                // with Cos/Sin each time.
                float ang = -2f * MathF.PI / len;
                float wLenRe = MathF.Cos(ang);
                float wLenIm = MathF.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    float wre = 1f, wim = 0f;
                    int half = len / 2;
                    for (int k = 0; k < half; k++)
                    {
                        int u = i + k, v = u + half;
                        float tRe = _re[v] * wre - _im[v] * wim;
                        float tIm = _re[v] * wim + _im[v] * wre;
                        _re[v] = _re[u] - tRe; _im[v] = _im[u] - tIm;
                        _re[u] += tRe;         _im[u] += tIm;
                        float nwRe = wre * wLenRe - wim * wLenIm;
                        wim = wre * wLenIm + wim * wLenRe;
                        wre = nwRe;
                    }
                }
            }

            int bins = n / 2;
            // Dividing by n/2 scales a full-scale sine to a magnitude near 1 before the Hann
            // window's loss, so 0 dB is a full-scale tone.
            for (int k = 0; k < bins; k++)
                _mag[k] = MathF.Sqrt(_re[k] * _re[k] + _im[k] * _im[k]) / (n / 2f);

            // Logarithmic bands: each band takes the peak magnitude inside its
            // log-ordered [edge[b], edge[b+1]) interval, converted to dB and
            // mapped linearly onto [DbFloor, DbCeil] -> 0..1.
            for (int b = 0; b < BandCount; b++)
            {
                float mag = 0f;
                int from = _bandEdges[b];
                // A band is at least one bin wide and never reaches past the last bin, so the loop
                // below always reads a valid range.
                int to = Math.Min(Math.Max(from + 1, _bandEdges[b + 1]), bins);
                for (int k = from; k < to; k++) mag = Math.Max(mag, _mag[k]);
                // Near-zero magnitude skips Log10, which would give negative infinity at zero.
                float db = mag <= 1e-7f ? DbFloor : 20f * MathF.Log10(mag);
                // Example: -40 dB maps to (-40 + 70) / 60 = 0.5.
                _raw[b] = Math.Clamp((db - DbFloor) / (DbCeil - DbFloor), 0f, 1f);
            }

            // Attack/release smoothing.
            for (int b = 0; b < BandCount; b++)
            {
                float target = _raw[b];
                // A rising bar moves 55% of the gap each frame and a falling one 12%, so a bar at
                // 1 with target 0 is about 0.88 after one frame.
                float rate = target > Bars[b] ? Attack : Release;
                Bars[b] += (target - Bars[b]) * rate;
            }
        }

        public void Reset()
        {
            // Clears the displayed and raw levels so the next Analyze starts rising from zero.
            Array.Clear(Bars);
            Array.Clear(_raw);
        }

        private void BuildBandEdges()
        {
            int bins = _fftSize / 2;
            for (int b = 0; b <= BandCount; b++)
            {
                float t = b / (float)BandCount;
                // Edges are spaced geometrically from bin 1 to bin n/2; with 512 bins and 32
                // bands, edge 16 is about bin 22.
                int bin = (int)MathF.Pow(bins, t);
                _bandEdges[b] = Math.Clamp(bin, 1, bins);
            }
            // Ensure edges are strictly increasing and non-degenerate.
            for (int b = 1; b <= BandCount; b++)
                if (_bandEdges[b] <= _bandEdges[b - 1]) _bandEdges[b] = _bandEdges[b - 1] + 1;
            for (int b = 0; b <= BandCount; b++)
                if (_bandEdges[b] > bins) _bandEdges[b] = bins;
            // Pushing may overshoot n/2, so edges are clamped and then pulled back downward to
            // stay strictly increasing where room allows.
            for (int b = BandCount - 1; b >= 0; b--)
                if (_bandEdges[b] >= _bandEdges[b + 1]) _bandEdges[b] = _bandEdges[b + 1] - 1;
            for (int b = 0; b <= BandCount; b++)
                if (_bandEdges[b] < 1) _bandEdges[b] = 1;
        }
    }
}
