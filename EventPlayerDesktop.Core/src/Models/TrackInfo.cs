/*
 * Describes a track and the part of it to play, with the play window derived from Start, End and
 * Duration.
 */
namespace EventPlayerDesktop.Core.Models;

using System;
using System.IO;

public sealed record TrackInfo(
    string FilePath,
    string Title,
    string? Artist = null,
    string? Album = null,
    TimeSpan Duration = default,
    TimeSpan Start = default,
    TimeSpan End = default)
{
    public string FileName => Path.GetFileName(FilePath);

    public TimeSpan EffectiveStart => Start < TimeSpan.Zero ? TimeSpan.Zero : Start;

    /// <summary>
    /// An End at or before the effective start counts as unset, so End 0 with Start -2s plays from
    /// 0 to Duration.
    /// </summary>
    public TimeSpan EffectiveEnd => End > EffectiveStart ? End : Duration;

    public override string ToString()
        => string.IsNullOrWhiteSpace(Artist) ? Title : $"{Title} — {Artist}";
}
