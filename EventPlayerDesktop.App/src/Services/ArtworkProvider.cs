using Avalonia.Media.Imaging;
using EventPlayerDesktop.Core.Library;
using System;
using System.Collections.Generic;
using System.IO;

namespace EventPlayerDesktop.App.Services;

/// <summary>Embedded artwork for a row's card, decoded once per path and cached; null when a track has none.</summary>
public static class ArtworkProvider
{
    /// <summary>Default decode width for row thumbnails.</summary>
    public const int RowThumbnailEdge = 128;

    /// <summary>Default disc bitmaps, decoded on first use.</summary>
    private static readonly Bitmap?[] DefaultDiscs = new Bitmap?[10];
    /// <summary>
    /// Guards both the default-disc array and the thumbnail cache, as decoding may be called from
    /// several threads.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Full-size artwork for a track: the embedded cover when it decodes, otherwise the track's
    /// default disc.</summary>
    public static Bitmap? Load(string? path, byte[]? preloadedArtwork = null)
    {
        // Use the caller's preloaded artwork when given; otherwise read it from the file.
        var bytes = preloadedArtwork is { Length: > 0 } ? preloadedArtwork : TrackArtwork.Load(path ?? string.Empty);
        // An empty array from TrackArtwork counts the same as no artwork.
        if (bytes is { Length: > 0 })
        {
            var decoded = Decode(bytes);
            if (decoded is not null) return decoded;
        }

        // No embedded cover (or an undecodable one): pick a default disc for the path.
        return DefaultDisc(path);
    }

    /// <summary>A row thumbnail decoded straight down to <paramref name="maxEdge" /> and cached under a
    /// size-tagged key, so it never clobbers a different size for the same track. Falls back to the default
    /// disc when the track has no usable artwork.</summary>
    public static Bitmap? LoadThumbnail(string? path, byte[]? preloadedArtwork = null, int maxEdge = RowThumbnailEdge)
    {
        // Blank paths get no default disc here, unlike Load, which still returns one.
        if (string.IsNullOrWhiteSpace(path)) return null;

        // The "t" prefix keeps embedded-artwork keys apart from "i" image-file keys for the same
        // path and edge; e.g. "t128|song.mp3". Keys compare case-insensitively.
        var key = $"t{maxEdge}|{path}";
        if (TryGetThumbnail(key, out var cached)) return cached!;

        var bytes = preloadedArtwork is { Length: > 0 } ? preloadedArtwork : TrackArtwork.Load(path);
        // Only successful decodes are cached, so a track without art re-reads its file on every
        // call before falling back to the shared default disc.
        return Store(key, bytes is { Length: > 0 } ? DecodeToEdge(bytes, maxEdge) : null) ?? DefaultDisc(path);
    }

    /// <summary>The same cached, size-tagged decode for a standalone image file on disk.</summary>
    public static Bitmap? LoadImageThumbnail(string imagePath, int maxEdge = RowThumbnailEdge)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;

        var key = $"i{maxEdge}|{imagePath}";
        if (TryGetThumbnail(key, out var cached)) return cached!;

        Bitmap? bitmap = null;
        try
        {
            if (File.Exists(imagePath))
            {
                using var stream = File.OpenRead(imagePath);
                bitmap = Bitmap.DecodeToWidth(stream, maxEdge, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            }
        }
        catch { /* undecodable — null */ }
        return Store(key, bitmap);
    }

    /// <summary>The default disc picked for a path, decoded once and shared — also for a surface with no
    /// track.</summary>
    public static Bitmap? DefaultDisc(string? path)
    {
        // The array holds ten slots, so IndexForPath is relied on to return 0–9.
        var index = DefaultArtwork.IndexForPath(path);

        lock (Gate)
        {
            if (DefaultDiscs[index] is null)
            {
                var bytes = DefaultArtwork.ForIndex(index);
                // A failed decode leaves the slot null, so it is retried on the next call.
                if (bytes.Length > 0) DefaultDiscs[index] = Decode(bytes);
            }
            return DefaultDiscs[index];
        }
    }

    /// <summary>Row-thumbnail bitmap ceiling. Each entry is small, but rows and inspectors can revisit the
    /// same art heavily; bound the cache so a large-library session reuses work without growing without limit.</summary>
    private const int ThumbnailCacheCapacity = 320;

    /// <summary>Size-tagged thumbnail cache, bounded by <see cref="ThumbnailCacheCapacity"/> with
    /// least-recently-used eviction.</summary>
    private static readonly Dictionary<string, Bitmap> Thumbnails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Front is most recently used, back is the next to evict; it must hold exactly the
    /// dictionary's keys.
    /// </summary>
    private static readonly LinkedList<string> ThumbnailAge = new();

    public static Bitmap? Decode(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch
        {
            // Corrupt or unsupported artwork shouldn't crash the caller — fall back to no image (null).
            return null;
        }
    }

    private static Bitmap? DecodeToEdge(byte[] bytes, int maxEdge)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            return Bitmap.DecodeToWidth(stream, maxEdge, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            // Corrupt or unsupported artwork shouldn't crash the caller — fall back to no image (null).
            return null;
        }
    }

    /// <summary>
    /// The lookup and the move-to-front happen under one lock so the age list never drifts from the
    /// dictionary.
    /// </summary>
    private static bool TryGetThumbnail(string key, out Bitmap? bitmap)
    {
        lock (Gate)
        {
            if (Thumbnails.TryGetValue(key, out var hit))
            {
                // Move-to-front so recently used art survives eviction. The key is taken as stored,
                // since a lookup may differ from it in letter case.
                var stored = ThumbnailAge.First(k => Thumbnails.Comparer.Equals(k, key));
                ThumbnailAge.Remove(stored);
                ThumbnailAge.AddFirst(stored);
                bitmap = hit;
                return true;
            }
        }
        bitmap = null;
        return false;
    }

    private static Bitmap? Store(string key, Bitmap? bitmap)
    {
        if (bitmap is null) return null;
        lock (Gate)
        {
            // If another thread stored the key first, its bitmap stays cached and the caller's own
            // bitmap is still returned.
            if (!Thumbnails.ContainsKey(key))
            {
                Thumbnails[key] = bitmap;
                ThumbnailAge.AddFirst(key);
                // Evicted bitmaps are only dropped from the cache, not disposed, since rows may
                // still display them.
                while (ThumbnailAge.Count > ThumbnailCacheCapacity)
                {
                    var evicted = ThumbnailAge.Last;
                    if (evicted is null) break;
                    ThumbnailAge.RemoveLast();
                    Thumbnails.Remove(evicted.Value);
                }
            }
        }
        return bitmap;
    }
}
