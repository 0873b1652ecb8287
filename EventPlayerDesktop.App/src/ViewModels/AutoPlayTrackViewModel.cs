/*
 * Wraps one audio file in an auto-play list as a bindable row. It reads the file's tags once, at
 * construction. It holds an editable start/end range in seconds and derives display texts and a
 * TrackInfo from that range. Row commands only pass the row to the settable callbacks, so the
 * owner decides what Select, PlayFrom, EditRange and Remove do. A change to either bound raises
 * notifications for every range text, then fires RangeChanged.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.Core.Library;
using EventPlayerDesktop.Core.Models;

namespace EventPlayerDesktop.App.ViewModels;

public partial class AutoPlayTrackViewModel : ObservableObject
{
    private readonly string _path;
    private readonly AudioTagInfo _tag;

    [ObservableProperty]
    private double startSeconds;

    [ObservableProperty]
    private double endSeconds;

    [ObservableProperty]
    private bool isCurrent;

    [ObservableProperty]
    private bool isSelected;

    public event Action<AutoPlayTrackViewModel>? RangeChanged;

    public Action<AutoPlayTrackViewModel>? SelectRequested { get; set; }

    public Action<AutoPlayTrackViewModel>? PlayFromRequested { get; set; }

    public Action<AutoPlayTrackViewModel>? EditRangeRequested { get; set; }

    public Action<AutoPlayTrackViewModel>? RemoveRequested { get; set; }

    public AutoPlayTrackViewModel(string path, double startSeconds = 0, double endSeconds = 0)
    {
        _path = path;
        _tag = AudioTagReader.Read(path);
        // Negative bounds are clamped to zero; an end of zero, or one not past the start, is
        // treated as open-ended.
        this.startSeconds = Math.Max(0, startSeconds);
        this.endSeconds = Math.Max(0, endSeconds);
    }

    [RelayCommand]
    private void Select() => SelectRequested?.Invoke(this);

    [RelayCommand]
    private void PlayFrom() => PlayFromRequested?.Invoke(this);

    [RelayCommand]
    private void EditRange() => EditRangeRequested?.Invoke(this);

    [RelayCommand]
    private void Remove() => RemoveRequested?.Invoke(this);

    public string FilePath => _path;

    /// <summary>
    /// The thumbnail is loaded again on every read of this property; nothing here caches it.
    /// </summary>
    public Bitmap? Cover => ArtworkProvider.LoadThumbnail(_path, null, ArtworkProvider.RowThumbnailEdge);

    public TimeSpan Duration => _tag.Duration;

    /// <summary>
    /// A new TrackInfo is built on each access, and both bounds are clamped again because the
    /// property setters do not clamp.
    /// </summary>
    public TrackInfo Track =>
        new(
            _path,
            Title,
            _tag.Artist,
            _tag.Album,
            _tag.Duration,
            TimeSpan.FromSeconds(Math.Max(0, StartSeconds)),
            TimeSpan.FromSeconds(Math.Max(0, EndSeconds)));

    public string Title =>
        !string.IsNullOrWhiteSpace(_tag.Title)
            ? _tag.Title
            : Path.GetFileNameWithoutExtension(_path);

    public string Subtitle => $"{StartSeconds:0.#}s – {(EndSeconds > StartSeconds ? EndSeconds.ToString("0.#") : "end")}s";

    /// <summary>
    /// Zero when the end does not exceed the start. For example, start 30 and end 10 give 0, so
    /// EndText and LengthText fall back to the tag duration.
    /// </summary>
    private double PlayLengthSeconds =>
        EndSeconds > StartSeconds
            ? EndSeconds - StartSeconds
            : 0;

    /// <summary>
    /// Truncates to whole seconds: 125.7 gives total 125, shown as "2:05". Zero or negative input
    /// gives "0:00".
    /// </summary>
    internal static string FormatMs(double seconds)
    {
        if (seconds <= 0)
            return "0:00";

        var total = (long)seconds;
        return $"{total / 60}:{total % 60:00}";
    }

    public string StartText => FormatMs(StartSeconds);

    public string EndText
    {
        get
        {
            if (PlayLengthSeconds > 0)
                return FormatMs(StartSeconds + PlayLengthSeconds);

            return Duration > TimeSpan.Zero
                ? FormatMs(Duration.TotalSeconds)
                : "∎";
        }
    }

    public string LengthText
    {
        get
        {
            if (PlayLengthSeconds > 0)
                return FormatMs(PlayLengthSeconds);

            // With an open end, the length runs from the start to the tag duration: a 200 s track
            // with start 30 gives "2:50". An unknown duration shows the "∎" marker.
            return Duration > TimeSpan.Zero
                ? FormatMs(Math.Max(0, Duration.TotalSeconds - StartSeconds))
                : "∎";
        }
    }

    public string RangeText =>
        LocalizationService.Instance.Format(
            "autoplay_track_range_info",
            StartText,
            EndText,
            LengthText);

    partial void OnStartSecondsChanged(double value)
    {
        NotifyRangeTexts();
        RangeChanged?.Invoke(this);
    }

    partial void OnEndSecondsChanged(double value)
    {
        NotifyRangeTexts();
        RangeChanged?.Invoke(this);
    }

    /// <summary>
    /// RangeText is notified too because it is built from the other three texts.
    /// </summary>
    private void NotifyRangeTexts()
    {
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(StartText));
        OnPropertyChanged(nameof(EndText));
        OnPropertyChanged(nameof(LengthText));
        OnPropertyChanged(nameof(RangeText));
    }
}
