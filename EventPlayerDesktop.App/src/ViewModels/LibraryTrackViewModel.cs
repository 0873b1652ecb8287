/*
 * Wraps one LibraryTrack for a track list, exposing its cover thumbnail, its title, its artist
 * with a localized fallback and a formatted duration.
 */
using System;
using Avalonia.Media.Imaging;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.Core.Library;

namespace EventPlayerDesktop.App.ViewModels;

public sealed class LibraryTrackViewModel
{
    public LibraryTrackViewModel(LibraryTrack track)
    {
        Track = track;
    }

    public LibraryTrack Track { get; }

    public Bitmap? Cover => ArtworkProvider.LoadThumbnail(Track.FilePath, Track.CoverData, ArtworkProvider.RowThumbnailEdge);

    public bool HasCover => Cover is not null;

    public bool HasNoCover => Cover is null;

    public string Title => Track.Title;

    public string Artist => Track.Artist ?? string.Empty;

    /// <summary>
    /// A null, blank or whitespace-only artist shows the localized unknown-artist text.
    /// </summary>
    public string ArtistDisplay => string.IsNullOrWhiteSpace(Artist) ? LocalizationService.Instance["unknown_artist"] : Artist;

    /// <summary>
    /// Zero or negative durations show "--:--"; 75 minutes gives "1:15:00", and 3 minutes 5 seconds
    /// gives "03:05".
    /// </summary>
    public string DurationText =>
        Track.Duration <= TimeSpan.Zero ? "--:--"
        : Track.Duration.TotalHours >= 1 ? Track.Duration.ToString("h\\:mm\\:ss")
        : Track.Duration.ToString("mm\\:ss");
}
