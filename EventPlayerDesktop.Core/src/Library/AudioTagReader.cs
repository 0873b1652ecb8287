/*
 * Reads tags from an audio file through TagLib into an AudioTagInfo, and returns all-null fields
 * with zero duration if opening or parsing throws.
 */
namespace EventPlayerDesktop.Core.Library;

using System;

public sealed record AudioTagInfo(
    string? Title,
    string? Artist,
    string? Album,
    TimeSpan Duration = default);

public static class AudioTagReader
{
    public static AudioTagInfo Read(string path)
    {
        try
        {
            using var file = TagLib.File.Create(path);
            // A blank title or album becomes null, and the artist falls back to the first album
            // artist when the performer is null.
            return new AudioTagInfo(
                string.IsNullOrWhiteSpace(file.Tag.Title) ? null : file.Tag.Title,
                file.Tag.FirstPerformer ?? file.Tag.FirstAlbumArtist,
                string.IsNullOrWhiteSpace(file.Tag.Album) ? null : file.Tag.Album,
                file.Properties.Duration);
        }
        catch
        {
            return new AudioTagInfo(null, null, null);
        }
    }
}
