/*
 * Represents one row of a library tree for Avalonia bindings: a named node with a track list,
 * display flags, sizes derived from IsRoot, and optional child nodes. Children can be added
 * directly or produced once by a lazy factory through EnsureChildrenLoaded. The hasChildren flag
 * lets HasChildNodes report true before any child exists. Cover art prefers the explicit cover
 * path and falls back to the first track's artwork via ArtworkProvider. Icons come from a bundled
 * asset or from an application resource looked up by IconKey.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.Core.Library;

namespace EventPlayerDesktop.App.ViewModels;

public sealed partial class LibraryNodeViewModel : ObservableObject
{
    /// <summary>
    /// Invoked at most once, by EnsureChildrenLoaded; null means the node has no deferred children.
    /// </summary>
    private readonly Func<IReadOnlyList<LibraryNodeViewModel>>? _lazyChildren;
    /// <summary>
    /// Lets the tree show an expander before the lazy children have been created.
    /// </summary>
    private readonly bool _hasChildren;
    private bool _childrenLoaded;
    private readonly string? _coverPath;
    private readonly LibraryTrack? _firstTrack;

    public LibraryNodeViewModel(
        string name,
        IReadOnlyList<LibraryTrack> tracks,
        string iconKey = "IconPlaylist",
        long? playlistId = null,
        bool isFolder = false,
        bool isUserRoot = false,
        string? coverPath = null,
        bool isRoot = false,
        bool isExpanded = false,
        Func<IReadOnlyList<LibraryNodeViewModel>>? lazyChildren = null,
        bool hasChildren = false)
    {
        Name = name;
        Tracks = tracks;
        IconKey = iconKey;
        PlaylistId = playlistId;
        IsFolder = isFolder;
        IsUserRoot = isUserRoot;
        IsRoot = isRoot;
        IsExpanded = isExpanded;
        _hasChildren = hasChildren;
        _lazyChildren = lazyChildren;
        // HasChildNodes is computed, so every add or remove in Children must raise its change
        // notification for bound views to update.
        Children.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasChildNodes));
        _coverPath = coverPath;
        // Captured once from the track list; it is null when tracks is empty, which leaves Cover
        // with no fallback.
        _firstTrack = tracks.FirstOrDefault();
    }

    public ObservableCollection<LibraryNodeViewModel> Children { get; } = [];

    public bool HasChildNodes => _hasChildren || Children.Count > 0;

    public void EnsureChildrenLoaded()
    {
        // Marks the node loaded even without a factory, so later calls return early and children
        // are never rebuilt.
        if (_childrenLoaded || _lazyChildren is null) { _childrenLoaded = true; return; }
        // Set before the factory runs, so a call made while the factory runs or while children are
        // added returns early instead of adding them twice.
        _childrenLoaded = true;
        foreach (var child in _lazyChildren()) Children.Add(child);
    }

    [ObservableProperty]
    private bool isExpanded;

    public Bitmap? Cover
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_coverPath))
            {
                // A non-blank path that fails to load falls through to the first track's artwork
                // rather than returning null.
                var loaded = ArtworkProvider.LoadImageThumbnail(_coverPath, ArtworkProvider.RowThumbnailEdge);
                if (loaded is not null)
                {
                    return loaded;
                }
            }

            return _firstTrack is null
                ? null
                : ArtworkProvider.LoadThumbnail(_firstTrack.FilePath, _firstTrack.CoverData, ArtworkProvider.RowThumbnailEdge);
        }
    }

    public string Name { get; }

    public IReadOnlyList<LibraryTrack> Tracks { get; }

    public string IconKey { get; }

    public long? PlaylistId { get; }

    public bool IsFolder { get; }

    public bool IsUserRoot { get; }

    public bool IsRoot { get; }

    /// <summary>
    /// Root rows render larger: icon 24, font 18 and row 36, against 20, 14 and 32 for other rows.
    /// </summary>
    public double IconSize => IsRoot ? 24 : 20;

    public double NameFontSize => IsRoot ? 18 : 14;

    public double RowHeight => IsRoot ? 36 : 32;

    public bool IsPlaylistIcon => IconKey == "IconPlaylist";

    private static readonly IBrush LightRootRowBrush = new SolidColorBrush(Color.Parse("#E6E6E6"));
    private static readonly IBrush DarkRootRowBrush = new SolidColorBrush(Color.Parse("#262626"));

    public IBrush? NodeBackground => null;

    public void NotifyThemeChanged() => OnPropertyChanged(nameof(NodeBackground));

    /// <summary>
    /// Both flags read Cover, so each access goes through ArtworkProvider again.
    /// </summary>
    public bool HasCover => Cover is not null;

    public bool HasNoCover => Cover is null;

    private static Bitmap? _itunesIcon;

    public IImage? Icon
    {
        get
        {
            if (IconKey == "IconItunesLibrary")
            {
                // Opened from the app's embedded assets on first request, then shared by every
                // node through the static field.
                _itunesIcon ??= new Bitmap(AssetLoader.Open(new Uri("avares://EventPlayerDesktop.App/Assets/itunes_library.png")));
                return _itunesIcon;
            }

            var app = Application.Current;
            // A missing application or unknown key yields no icon, and so does a resource that is
            // not an IImage.
            if (app is null || !app.TryGetResource(IconKey, (ThemeVariant?)null, out var resource))
            {
                return null;
            }

            return resource as IImage;
        }
    }

    /// <summary>
    /// Empty for zero tracks, so no count appears; otherwise the count is followed by a fixed
    /// suffix.
    /// </summary>
    public string CountText => Tracks.Count == 0 ? string.Empty : $"{Tracks.Count} 首";
}
