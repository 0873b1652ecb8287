namespace EventPlayerDesktop.Core.Library;

using System;
using System.Collections.Concurrent;
using System.IO;

/// <summary>
/// Deterministic fallback artwork for tracks without embedded cover data.
/// The image is chosen from the embedded PNG resources by a JVM (Java) string hash
/// over the file URI, so every file always gets the same image.
/// </summary>
public static class DefaultArtwork
{
    public const int Count = 10;

    private const string ResourcePrefix = "EventPlayerDesktop.Core.Assets.DefaultDisc.default_disc_";

    private static readonly Lazy<byte[][]> Images = new(LoadImages);
    private static readonly ConcurrentDictionary<string, byte[]> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// The absolute URI string of the file, used as the hash seed.
    /// Falls back to the raw path when no URI can be built.
    /// </summary>
    public static string UriSeed(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            // Full path first, so relative and absolute spellings of one file give the same seed.
            return new Uri(Path.GetFullPath(path)).AbsoluteUri;
        }
        catch
        {
            // Paths that cannot form a URI still give a stable seed from the raw text.
            return path;
        }
    }
    /// <summary>The JVM's <c>String.hashCode()</c> algorithm.</summary>
    public static int JavaStringHash(string value)
    {
        var hash = 0;
        foreach (var ch in value)
        {
            // Wraps on overflow like Java's 32-bit int, so the result matches the JVM for the same
            // seed.
            hash = unchecked((hash * 31) + ch);
        }

        return hash;
    }

    public static int IndexForSeed(string seed)
        => (JavaStringHash(seed ?? string.Empty) & int.MaxValue) % Count;

    public static int IndexForPath(string path)
        => IndexForSeed(UriSeed(path));

    public static byte[] ForIndex(int index)
        => Images.Value[Math.Clamp(index, 0, Count - 1)];

    public static byte[] ForPath(string path)
    {
        var seed = UriSeed(path);
        // Cached per seed, so repeated lookups return the same array instance without rehashing.
        return Cache.GetOrAdd(seed, static s => Images.Value[IndexForSeed(s)]);
    }

    private static byte[][] LoadImages()
    {
        var images = new byte[Count][];
        var assembly = typeof(DefaultArtwork).Assembly;
        for (var i = 0; i < Count; i++)
        {
            var resource = $"{ResourcePrefix}{i}.png";
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream is null)
            {
                // A missing resource gives an empty array rather than null, so callers always get
                // a non-null image.
                images[i] = [];
                continue;
            }

            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            images[i] = buffer.ToArray();
        }

        return images;
    }
}
