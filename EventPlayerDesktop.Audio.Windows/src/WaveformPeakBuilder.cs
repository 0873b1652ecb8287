using System;
using System.Linq;
using System.Threading;
using NAudio.Wave;

namespace EventPlayerDesktop.Audio.Windows;

/// <summary>
/// Background build of a fixed-bucket overview waveform (0..1 per bucket). Uses its OWN
/// <see cref="AudioFileReader"/> instance — never touches the live deck reader. Buckets are
/// frame-based, so each covers an equal span of time. Each bucket stores the max over its frames
/// of the loudest channel's |sample| (the overview is cosmetic).
/// </summary>
public static class WaveformPeakBuilder
{
    public const int DefaultBucketCount = 500;

    /// <summary>Build overview peaks. Calls <paramref name="progress"/> every 15 filled buckets with the
    /// best-so-far array (already a fresh copy — safe to publish as-is).</summary>
    public static float[] Build(
        string filePath,
        int bucketCount = DefaultBucketCount,
        CancellationToken cancellationToken = default,
        Action<float[], int>? progress = null)
    {
        if (bucketCount < 1) throw new ArgumentOutOfRangeException(nameof(bucketCount));
        using var reader = new AudioFileReader(filePath);
        var channels = reader.WaveFormat.Channels;
        // Zero channels would break the per-frame division below, so an empty overview is
        // returned.
        if (channels < 1) return [];
        // Frame count from byte length: 10 s of 48 kHz stereo float is 3,840,000 bytes / 8 =
        // 480,000 frames.
        var totalFrames = reader.Length / reader.WaveFormat.BlockAlign;
        if (totalFrames <= 0) return [];

        // Quiet buckets keep the 0.1 floor, so silence still draws as a faint line.
        var peaks = Enumerable.Repeat(0.1f, bucketCount).ToArray();   // matches the deck's neutral placeholder
        const int FramesPerRead = 16384;
        var buffer = new float[FramesPerRead * channels];
        ISampleProvider source = reader;
        long frame = 0;
        var lastReported = 0;
        int read;
        while ((read = source.Read(buffer.AsSpan())) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var frames = read / channels;
            for (var f = 0; f < frames; f++)
            {
                float mag = 0;
                var baseIdx = f * channels;
                for (var ci = 0; ci < channels; ci++)
                {
                    var v = Math.Abs(buffer[baseIdx + ci]);
                    if (v > mag) mag = v;
                }
                // Frame-to-bucket by proportion: with 480,000 frames and 500 buckets, frame 96,000
                // lands in bucket 100. The Min guards the last frames if the decoder returns more
                // than Length predicted.
                var bucket = (int)Math.Min(bucketCount - 1, frame * bucketCount / totalFrames);
                if (mag > peaks[bucket]) peaks[bucket] = mag;
                // Reports each time at least 15 more buckets are reached, so a 500-bucket build
                // sends about 33 partial updates.
                if (bucket + 1 - lastReported >= 15)
                {
                    lastReported = bucket + 1;
                    progress?.Invoke((float[])peaks.Clone(), lastReported);
                }
                frame++;
            }
        }

        // A final report with the full count is always sent, even when the last step covered fewer
        // than 15 buckets.
        progress?.Invoke((float[])peaks.Clone(), bucketCount);
        return peaks;
    }
}
