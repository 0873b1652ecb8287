/*
 * Keeps the latest 1024 mono samples of a deck for spectrum display. Append averages each
 * interleaved frame's channels, clamps the result to [-1, 1] and overwrites the oldest slot, while
 * CopyRecent copies the newest samples oldest-first. Both hold the same lock, so a copy never sees
 * a half-finished append.
 */
using System;

namespace EventPlayerDesktop.Core.Audio
{
    // A deck's visual spectrum source. Interleaved samples are mixed down to mono
    // and appended; analysis then takes one bounded snapshot of the recent samples.
    public sealed class SpectrumRingBuffer
    {
        public const int RingSize = 1024;
        private readonly object _gate = new();
        private readonly float[] _ring = new float[RingSize];
        private int _write;
        private long _frames;

        public void Append(ReadOnlySpan<float> samples, int channels, int count)
        {
            if (channels <= 0 || count <= 0) return;
            lock (_gate)
            {
                // Only whole frames are read. For example, count 5 with 2 channels mixes samples
                // 0-1 and 2-3 and drops sample 4.
                for (int frame = 0; frame + channels - 1 < count; frame += channels)
                {
                    float sum = 0f;
                    for (int channel = 0; channel < channels; channel++) sum += samples[frame + channel];
                    _ring[_write] = Math.Clamp(sum / channels, -1f, 1f);
                    _write = (_write + 1) % RingSize;
                    // This total is never wrapped, and it is the value CopyRecent passes out.
                    _frames++;
                }
            }
        }

        public int CopyRecent(Span<float> destination, out long frame)
        {
            lock (_gate)
            {
                frame = _frames;
                int length = Math.Min(destination.Length, RingSize);
                // The copy starts length slots behind the write index. For example, _write 10 and
                // length 1024 start at slot 10, the oldest. Before 1024 frames arrive, the leading
                // values are the ring's initial zeros.
                int start = (_write - length + RingSize) % RingSize;
                for (int index = 0; index < length; index++)
                {
                    destination[index] = _ring[start];
                    start = (start + 1) % RingSize;
                }

                return length;
            }
        }
    }
}
