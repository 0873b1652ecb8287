/*
 * Passes audio through unchanged while measuring it. Peak levels (overall, left, right) cover only
 * the latest buffer. RMS uses a rolling window of about 5 ms of frames that carries across Read
 * calls. Mono input is metered as both left and right. A read of zero or less resets every meter
 * to zero.
 */
using System;
using NAudio.Wave;

namespace EventPlayerDesktop.Audio.Windows;

public sealed class MeteringSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _windowSize;
    private readonly float[] _leftSquares;
    private readonly float[] _rightSquares;
    private int _windowPosition;
    private int _windowCount;
    private double _leftSum;
    private double _rightSum;
    private volatile float _peak;
    private volatile float _rms;
    private volatile float _leftPeak;
    private volatile float _rightPeak;
    private volatile float _leftRms;
    private volatile float _rightRms;

    public MeteringSampleProvider(ISampleProvider source)
    {
        _source = source;
        // Window length in frames, for example 48000 × 5 / 1000 = 240. The floor of 1 keeps very
        // low rates usable.
        _windowSize = Math.Max(1, source.WaveFormat.SampleRate * 5 / 1000);
        _leftSquares = new float[_windowSize];
        _rightSquares = new float[_windowSize];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;
    public float PeakLevel => _peak;
    public float RmsLevel => _rms;
    public float LeftPeakLevel => _leftPeak;
    public float RightPeakLevel => _rightPeak;
    public float LeftRmsLevel => _leftRms;
    public float RightRmsLevel => _rightRms;

    public int Read(Span<float> buffer)
    {
        var read = _source.Read(buffer);
        if (read <= 0)
        {
            _peak = 0; _rms = 0; _leftPeak = 0; _rightPeak = 0; _leftRms = 0; _rightRms = 0;
            return read;
        }

        var peak = 0f; var leftPeak = 0f; var rightPeak = 0f;
        var stereo = WaveFormat.Channels == 2;
        for (var i = 0; i < read; i++)
        {
            var sample = buffer[i];
            var magnitude = Math.Abs(sample);
            if (magnitude > peak) peak = magnitude;
            // In stereo, even indices are left samples. In mono, every sample counts as left, and
            // the next check copies it into the right peak.
            var leftSample = !stereo || (i & 1) == 0;
            if (leftSample)
            {
                if (magnitude > leftPeak) leftPeak = magnitude;
            }
            else if (magnitude > rightPeak) rightPeak = magnitude;
            if (!stereo && magnitude > rightPeak) rightPeak = magnitude;

            // The window advances once per frame, at the left sample, and reads the right sample
            // from the next index.
            if (stereo && (i & 1) != 0) continue;
            var right = stereo ? buffer[i + 1] : sample;
            UpdateRollingRms(sample, right);
        }

        _peak = peak;
        _leftPeak = leftPeak;
        _rightPeak = rightPeak;
        if (_windowCount > 0)
        {
            _leftRms = (float)Math.Sqrt(_leftSum / _windowCount);
            _rightRms = (float)Math.Sqrt(_rightSum / _windowCount);
            // Example: with a full 240-frame window, leftSum 24 and rightSum 0, left RMS is √0.1 ≈
            // 0.316 and combined RMS is √(24/480) ≈ 0.224.
            _rms = (float)Math.Sqrt((_leftSum + _rightSum) / (_windowCount * 2));
        }
        return read;
    }

    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    private void UpdateRollingRms(float left, float right)
    {
        // Once the ring is full, the oldest squared value leaves the running sum before its slot
        // is overwritten. The sums are kept in double to limit drift.
        if (_windowCount == _windowSize)
        {
            _leftSum -= _leftSquares[_windowPosition];
            _rightSum -= _rightSquares[_windowPosition];
        }
        else _windowCount++;

        var leftSquared = left * left;
        var rightSquared = right * right;
        _leftSquares[_windowPosition] = leftSquared;
        _rightSquares[_windowPosition] = rightSquared;
        _leftSum += leftSquared;
        _rightSum += rightSquared;
        _windowPosition = (_windowPosition + 1) % _windowSize;
    }
}
