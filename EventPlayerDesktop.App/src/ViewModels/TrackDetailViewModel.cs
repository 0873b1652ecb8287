using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.App.Localization;

namespace EventPlayerDesktop.App.ViewModels;

public partial class TrackDetailViewModel : ObservableObject
{
    public string Title { get; }
    public string Artist { get; }
    public string Album { get; }
    public string AlbumArtist { get; }
    public string DurationText { get; }
    public string BitRateText { get; }
    public string SampleRateText { get; }
    public string FileSizeText { get; }
    public string FilePath { get; }
    public Bitmap? Cover { get; }
    public bool HasCover { get; }
    public bool HasNoCover => !HasCover;
    public bool CanRemove { get; }
    public bool FourDecks { get; }
    public bool CanLoadToPlayer { get; }

    [ObservableProperty]
    private bool lyricsExpanded;

    /// <summary>
    /// The elapsed part is fixed text; only the duration follows the track.
    /// </summary>
    public string PreviewDurationText => "00:00 / " + DurationText;
    public string PreviewDeviceText => LocalizationService.Instance["default_device"];

    /// <summary>Set by the owner: the audition deck this sheet drives.</summary>
    public DeckViewModel? PreviewDeck { get; set; }

    /// <summary>Raised by the PREVIEW row button; the owner cycles the deck.</summary>
    public Action? PreviewToggleRequested { get; set; }
    /// <summary>Raised by the stop button next to PREVIEW.</summary>
    public Action? PreviewStopRequested { get; set; }
    /// <summary>Raised by a LOAD TO deck row; the owner loads and closes.</summary>
    public Action<string, int>? LoadToPlayerRequested { get; set; }
    /// <summary>Raised by the AUTO PLAY card's name button; the owner opens the
    /// queue dialogue and closes this sheet (the entry was added at the click).</summary>
    public Action? OpenAutoPlayRequested { get; set; }
    /// <summary>Raised alongside it; the owner puts the track at the queue end.</summary>
    public Action? AddToAutoPlayRequested { get; set; }

    public Action? CloseRequested { get; set; }

    public string LyricsChevronGlyph => LyricsExpanded ? "⌄" : "⌃";

    [RelayCommand]
    private void ToggleLyrics()
    {
        LyricsExpanded = !LyricsExpanded;
        // The glyph is computed, not observable, so its change must be raised by hand after the
        // flag flips.
        OnPropertyChanged(nameof(LyricsChevronGlyph));
    }
    public Action? LyricsRequested { get; set; }
    public Action? RemoveRequested { get; set; }

    [RelayCommand]
    private void LoadToT1()
    {
        // Deck indexes are zero-based: T1 is 0 through T4 is 3.
        LoadToPlayerRequested?.Invoke(FilePath, 0);
    }

    [RelayCommand]
    private void LoadToT2()
    {
        LoadToPlayerRequested?.Invoke(FilePath, 1);
    }

    [RelayCommand]
    private void LoadToT3()
    {
        LoadToPlayerRequested?.Invoke(FilePath, 2);
    }

    [RelayCommand]
    private void LoadToT4()
    {
        LoadToPlayerRequested?.Invoke(FilePath, 3);
    }

    public TrackDetailViewModel(LibraryTrackViewModel track, bool canRemove = false, bool fourDecks = true, bool canLoadToPlayer = true)
    {
        var lang = LocalizationService.Instance;
        // An untitled track falls back to the tracks header text, never to an empty title.
        Title = string.IsNullOrWhiteSpace(track.Title) ? lang["header_tracks"] : track.Title;
        Artist = string.IsNullOrWhiteSpace(track.Artist) ? lang["unknown_artist"] : track.Artist;
        Album = string.IsNullOrWhiteSpace(track.Track.Album) ? lang["unknown_album"] : track.Track.Album;
        AlbumArtist = string.IsNullOrWhiteSpace(track.Track.AlbumArtist) ? lang["unknown_album_artist"] : track.Track.AlbumArtist;
        DurationText = track.DurationText;
        FilePath = track.Track.FilePath;
        Cover = track.Cover;
        HasCover = track.HasCover;
        // Integer division drops the remainder: 320500 shows as 320 kbps; zero or unknown shows a
        // dash.
        BitRateText = track.Track.BitRate > 0 ? $"{track.Track.BitRate / 1000} kbps" : "—";
        // 44100 shows as 44.1 kHz, 48000 as 48 kHz.
        SampleRateText = track.Track.SampleRate > 0 ? $"{track.Track.SampleRate / 1000.0:0.#} kHz" : "—";
        // The stored size may be missing (0); fall back to the file system.
        var size = track.Track.FileSize;
        // Only reached when the stored size is zero or negative, and only if the file still
        // exists; a missing file leaves the dash.
        if (size <= 0 && System.IO.File.Exists(track.Track.FilePath))
            size = new System.IO.FileInfo(track.Track.FilePath).Length;
        // Thresholds are binary: 1048576 bytes shows 1.0 MB, 1048575 shows 1024.0 KB.
        FileSizeText = size > 0
            ? (size >= 1024 * 1024 ? $"{size / 1024.0 / 1024.0:0.0} MB" : $"{size / 1024.0:0.0} KB")
            : "—";
        CanRemove = canRemove;
        FourDecks = fourDecks;
        CanLoadToPlayer = canLoadToPlayer;
    }

    [RelayCommand]
    private void OpenAutoPlay()
    {
        // Opening comes first, then the add; the owner relies on the entry being added in this
        // same click before the sheet closes.
        OpenAutoPlayRequested?.Invoke();
        AddToAutoPlayRequested?.Invoke();
    }

    [RelayCommand]
    private void PreviewToggle()
    {
        PreviewToggleRequested?.Invoke();
    }

    [RelayCommand]
    private void PreviewStop()
    {
        PreviewStopRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenLyrics()
    {
        LyricsRequested?.Invoke();
    }

    [RelayCommand]
    private void RemoveFromPlaylist()
    {
        RemoveRequested?.Invoke();
    }
}
