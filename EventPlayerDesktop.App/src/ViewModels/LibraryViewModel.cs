/*
 * Builds and drives a music library browser: a tree of nodes drawn from a parsed iTunes XML
 * library, a scanned local music folder and user playlists kept in a PlaylistRepository, plus the
 * filtered track list of whichever node is selected. The constructor builds the tree at once, then
 * reloads saved iTunes and folder paths in the background; each load ends with RebuildNodes.
 * Imports, scans and playlist edits follow the same pattern: they change the repository or the
 * in-memory sources, then call RebuildNodes, which rebuilds Nodes and picks a selection again.
 * Deleting, removing and pushing to auto-play are two-step: a request stores a pending action or
 * track list, and a confirm or cancel command clears it. Playback, panels and detail views are
 * handed to the host through the public delegates.
 */
using System.Collections.ObjectModel;
using EventPlayerDesktop.Core.Library;
using EventPlayerDesktop.Core.Playback;
using EventPlayerDesktop.App.Collections;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.Theme;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EventPlayerDesktop.App.ViewModels;

public partial class LibraryViewModel : ObservableObject
{
    /// <summary>
    /// pickImageFile is optional; when it is null, SetPlaylistCoverAsync only sets a status
    /// message. The order matters: the repository is initialized before RebuildNodes reads
    /// playlists from it, and the first tree exists before the saved paths start loading.
    /// </summary>
    public LibraryViewModel(PlaylistRepository repository, Func<Task<string>> pickXmlFile, Func<Task<string>> pickFolder, Func<Task<string>>? pickImageFile = null)
    {
        _repository = repository;
        _pickXmlFile = pickXmlFile;
        _pickFolder = pickFolder;
        _pickImageFile = pickImageFile;
        _repository.Initialize();
        LocalizationService.Instance.LanguageChanged += OnLanguageChanged;
        AppTheme.ThemeChanged += OnThemeChanged;
        RebuildNodes();
        RestoreSavedPaths();
    }

    /// <summary>
    /// Only saved paths that still exist on disk are restored. The property is set before its
    /// background load starts, so the settings display shows the path at once, and
    /// RestoreFolderAsync can later check whether its result is still wanted.
    /// </summary>
    private void RestoreSavedPaths()
    {
        var saved = LibraryPathStore.Load();
        if (!string.IsNullOrWhiteSpace(saved.ItunesXml) && File.Exists(saved.ItunesXml))
        {
            ItunesXmlFile = saved.ItunesXml;
            // Fire-and-forget: the constructor does not wait for parsing, and the tree gains the
            // iTunes root when the task finishes.
            _ = RestoreItunesAsync(saved.ItunesXml);
        }

        if (!string.IsNullOrWhiteSpace(saved.MusicFolder) && Directory.Exists(saved.MusicFolder))
        {
            UserMusicFolder = saved.MusicFolder;
            _ = RestoreFolderAsync(saved.MusicFolder);
        }
    }

    /// <summary>
    /// Parses on a worker thread and rebuilds the tree once parsing ends. Failures are swallowed,
    /// which leaves _itunes unchanged while ItunesXmlFile stays set to the saved path.
    /// </summary>
    private async Task RestoreItunesAsync(string path)
    {
        try
        {
            _itunes = await Task.Run(() => ItunesLibraryParser.ParseFile(path));
            RebuildNodes();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Scans the saved folder in the background and drops the result if the folder changed in the
    /// meantime. Example: a restore of one folder is running when a manual scan of another folder
    /// completes and sets UserMusicFolder; the restore then returns without replacing the newer
    /// tracks. The comparison ignores case.
    /// </summary>
    private async Task RestoreFolderAsync(string path)
    {
        try
        {
            var tracks = await Task.Run(() => LocalLibraryScanner.Scan(path));
            if (!string.Equals(UserMusicFolder, path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ReplaceLocalTracks(tracks);
            RebuildNodes();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The list is refilled in place rather than replaced. Clearing _localIndex makes the next
    /// EnsureLocalIndex rebuild the folder index from the new tracks; callers then run RebuildNodes
    /// to show them.
    /// </summary>
    private void ReplaceLocalTracks(IReadOnlyList<LibraryTrack> scanned)
    {
        _localTracks.Clear();
        _localTracks.AddRange(scanned);
        _localIndex = null;
    }

    /// <summary>
    /// Visits every node reachable through Children, nested ones included, because Flatten walks
    /// the whole loaded subtree.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        foreach (var node in Nodes.SelectMany(Flatten))
        {
            node.NotifyThemeChanged();
        }
    }

    /// <summary>
    /// Both display properties fall back to a localized "not selected" text, so the UI has to be
    /// told to read them again after a language switch.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(UserMusicFolderDisplay));
        OnPropertyChanged(nameof(ItunesXmlDisplay));
    }

    /// <summary>
    /// Number of RebuildNodes passes a pending session path may fail to resolve before it is
    /// dropped. Example: after RestoreSelectedNode resets the counter to 0, the fifth failing
    /// rebuild raises it to 5 and clears _sessionRestorePath.
    /// </summary>
    private const int MaxRestoreTries = 5;

    private readonly PlaylistRepository _repository;
    private readonly Func<Task<string>> _pickXmlFile;
    private readonly Func<Task<string>> _pickFolder;
    private readonly Func<Task<string>>? _pickImageFile;
    /// <summary>
    /// Null until an iTunes library has been parsed; RebuildNodes then adds no iTunes root.
    /// </summary>
    private ItunesLibrary? _itunes;
    private readonly List<LibraryTrack> _localTracks = [];
    /// <summary>
    /// Cached folder tree over _localTracks; set to null whenever the tracks or the music folder
    /// change.
    /// </summary>
    private LocalMusicFolderIndex? _localIndex;
    /// <summary>
    /// Identifies the one scan whose result may be applied; older scans compare against it and give
    /// up.
    /// </summary>
    private CancellationTokenSource? _folderScan;
    /// <summary>
    /// Unfiltered copy of the selected node's tracks. Search filters from it, and reorder commands
    /// rearrange it before saving the order.
    /// </summary>
    private List<LibraryTrack> _allTracks = [];
    /// <summary>
    /// Identity path of a node to reselect after a session restore; kept until it resolves and the
    /// user picks another node, or until MaxRestoreTries failures.
    /// </summary>
    private IReadOnlyList<LibraryNodeSessionState>? _sessionRestorePath;
    private int _pendingRestoreTries;
    /// <summary>
    /// True while RebuildNodes reassigns SelectedNode, so OnSelectedNodeChanged does not treat that
    /// as a user choice that cancels a session restore.
    /// </summary>
    private bool _rebuildingNodes;

    public ObservableCollection<LibraryNodeViewModel> Nodes { get; } = [];
    public ObservableRangeCollection<LibraryTrackViewModel> Tracks { get; } = [];
    public Action<LibraryTrack>? TrackActivated { get; set; }
    public Action<LibraryTrack, int>? TrackLoadToDeckRequested { get; set; }
    public Action<LibraryTrack>? AddTrackToAutoPlayRequested { get; set; }
    public Action<LibraryTrackViewModel>? TrackDetailRequested { get; set; }
    public Action? OpenAutoPlayPanel { get; set; }
    public Action? OpenLyricsPanel { get; set; }
    public Func<Task<IReadOnlyList<string>>>? PickAudioFiles { get; set; }
    public Action<IReadOnlyList<LibraryTrack>>? PushToAutoPlayRequested { get; set; }

    [RelayCommand]
    private void OpenAutoPlay()
    {
        OpenAutoPlayPanel?.Invoke();
    }

    [RelayCommand]
    private void OpenLyrics()
    {
        OpenLyricsPanel?.Invoke();
    }

    [RelayCommand]
    private void LoadTrack(LibraryTrackViewModel? track)
    {
        if (track is not null)
        {
            TrackActivated?.Invoke(track.Track);
        }
    }
    /// <summary>
    /// Parses the chosen XML on a worker thread while showing progress. On success it stores both
    /// library paths and rebuilds the tree; on failure it shows the message. IsImporting is reset
    /// in every case.
    /// </summary>
    [RelayCommand]
    private async Task ImportItunesAsync()
    {
        var path = await _pickXmlFile();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            var loc = LocalizationService.Instance;
            IsImporting = true;
            ImportProgress = 0;
            ImportMessage = loc["progress_read_xml"];
            // Progress<T> captures the current synchronization context when it is created, so
            // these callbacks, which set bound properties, run on the thread that started the
            // import.
            var reporter = new Progress<ItunesImportProgress>(p =>
            {
                ImportMessage = loc[p.MessageKey];
                ImportProgress = p.Progress;
            });
            _itunes = await Task.Run(() => ItunesLibraryParser.ParseFile(path, reporter));
            ItunesXmlFile = path;
            LibraryPathStore.Save(new LibraryPathStore.Paths(UserMusicFolder, ItunesXmlFile));
            RebuildNodes();
            StatusText = $"{_itunes.Tracks.Count} tracks · {_itunes.Playlists.Count} playlists";
        }
        catch (Exception ex)
        {
            StatusText = "Import failed: " + ex.Message;
        }
        finally
        {
            IsImporting = false;
        }
    }

    [RelayCommand]
    private async Task ImportFolderAsync()
    {
        var path = await _pickFolder();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await ScanUserMusicFolderAsync(path);
    }
    /// <summary>
    /// Cancels any running scan and makes this one current. A superseded scan returns without
    /// touching state, so only the newest folder, its saved path and its tracks survive.
    /// UserMusicFolder changes only after a successful scan.
    /// </summary>
    private async Task ScanUserMusicFolderAsync(string path)
    {
        _folderScan?.Cancel();
        using var cts = new CancellationTokenSource();
        _folderScan = cts;

        var loc = LocalizationService.Instance;
        var reporter = new Progress<LocalScanProgress>(p => ApplyScanProgress(p));
        try
        {
            IsImporting = true;
            ImportProgress = 0;
            ImportMessage = loc.Format("progress_scan_folder", 0);

            var tracks = await Task.Run(
                () => LocalLibraryScanner.Scan(path, reporter, cts.Token),
                cts.Token);

            // A newer scan started while this one ran; its result wins.
            if (!ReferenceEquals(_folderScan, cts))
            {
                return;
            }

            UserMusicFolder = path;
            LibraryPathStore.Save(new LibraryPathStore.Paths(UserMusicFolder, ItunesXmlFile));
            ReplaceLocalTracks(tracks);
            RebuildNodes();
            StatusText = $"{_localTracks.Count} local tracks";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusText = "Scan failed: " + ex.Message;
        }
        finally
        {
            // Only the current scan resets the progress UI; a superseded scan must not hide the
            // progress bar of the scan that replaced it.
            if (ReferenceEquals(_folderScan, cts))
            {
                _folderScan = null;
                IsImporting = false;
            }
        }
    }

    /// <summary>
    /// While files are being enumerated the total is unknown, so only a count is shown and the bar
    /// stays at 0. While tags are read the bar is a fraction. Example: 150 of 600 files read gives
    /// 0.25, shown as "25%". A total of 0 or less gives 0 instead of a division by zero.
    /// </summary>
    private void ApplyScanProgress(LocalScanProgress progress)
    {
        var loc = LocalizationService.Instance;
        if (progress.Phase == LocalScanPhase.Enumerating)
        {
            ImportMessage = loc.Format("progress_scan_folder", progress.FilesFound);
            ImportProgress = 0;
            return;
        }

        ImportMessage = loc.Format("progress_read_tags", progress.FilesRead, progress.TotalFiles);
        ImportProgress = progress.TotalFiles <= 0
            ? 0
            : progress.FilesRead / (double)progress.TotalFiles;
    }

    [RelayCommand]
    private async Task SetPlaylistCoverAsync()
    {
        // Needs a node with a PlaylistId, which only repository playlists and folders carry, and
        // an image picker.
        if (SelectedNode?.PlaylistId is not { } playlistId || _pickImageFile is null)
        {
            StatusText = "请选择用户歌单";
            return;
        }

        var path = await _pickImageFile();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        _repository.UpdateCover(playlistId, path);
        RebuildNodes();
        StatusText = "歌单封面已更新";
    }

    [RelayCommand]
    private void ShowTrackDetail(LibraryTrackViewModel? track)
    {
        if (track is not null)
        {
            TrackDetailRequested?.Invoke(track);
        }
    }

    public void OpenTrackDetail(LibraryTrackViewModel track)
    {
        ShowTrackDetail(track);
    }

    public void LoadTrackToDeck(LibraryTrackViewModel track, int deckIndex)
    {
        TrackLoadToDeckRequested?.Invoke(track.Track, deckIndex);
    }

    public void AddTrackToAutoPlay(LibraryTrackViewModel track)
    {
        AddTrackToAutoPlayRequested?.Invoke(track.Track);
        StatusText = "Added " + track.Title + " to auto-play";
    }

    /// <summary>
    /// Only repository playlists that are not folders qualify; iTunes and local-music nodes are
    /// built without a PlaylistId.
    /// </summary>
    public bool CanRemoveTracksFromCurrentPlaylist =>
        SelectedNode is { IsFolder: false, PlaylistId: not null };

    public bool HasConfirmNote => !string.IsNullOrWhiteSpace(ConfirmNote);

    public bool IsCurrentListFolder => SelectedNode?.IsFolder == true;

    public bool CanEditSelectedPlaylist => SelectedNode is { IsFolder: false } node && node.PlaylistId is not null;

    /// <summary>
    /// A node with no tracks can never be pushed. A folder qualifies only when it has no PlaylistId
    /// and the open-folder icon, which are the folders built from the local music index and the
    /// iTunes library. A non-folder qualifies when it is a repository playlist or uses the iTunes
    /// playlist icon. Root nodes carry other icon keys and no PlaylistId, so they are excluded.
    /// </summary>
    public bool CanPushSelectedPlaylist
    {
        get
        {
            var node = SelectedNode;
            if (node is null || node.Tracks.Count == 0)
            {
                return false;
            }

            if (node.IsFolder)
            {
                return node.PlaylistId is null && node.IconKey == "IconFolderOpen";
            }

            return node.PlaylistId is not null || node.IconKey == "IconPlaylist";
        }
    }

    /// <summary>
    /// Reads and adds each picked file separately. A file that fails to read or add is skipped and
    /// not counted. Example: of three files, one unreadable gives "Added 2 tracks". The tree is
    /// rebuilt once, after all files.
    /// </summary>
    [RelayCommand]
    private async Task AddSongsToSelectedPlaylistAsync()
    {
        if (SelectedNode?.PlaylistId is not { } playlistId || SelectedNode.IsFolder || PickAudioFiles is null)
        {
            return;
        }

        var files = await PickAudioFiles();
        var added = 0;
        foreach (var file in files)
        {
            try
            {
                _repository.AddTrack(playlistId, LocalLibraryScanner.ReadFile(file));
                added++;
            }
            catch
            {
            }
        }

        RebuildNodes();
        StatusText = $"Added {added} tracks";
    }

    /// <summary>
    /// Arguments are the tracks, replace mode and play-now flag, taken as they were when the dialog
    /// was confirmed.
    /// </summary>
    public System.Action<IReadOnlyList<LibraryTrack>, bool, bool>? AddToAutoPlayConfirmed { get; set; }

    [ObservableProperty]
    private bool isAddToAutoPlayDialogOpen;

    [ObservableProperty]
    private string addToAutoPlayMessage = string.Empty;

    [ObservableProperty]
    private bool addToAutoPlayReplaceMode = true;

    /// <summary>
    /// Inverse view of AddToAutoPlayReplaceMode for a radio-button pair. Setting it to false does
    /// nothing, because selecting the replace button already sets the other property. Change
    /// notification comes from OnAddToAutoPlayReplaceModeChanged.
    /// </summary>
    public bool AddToAutoPlayAppendMode
    {
        get => !AddToAutoPlayReplaceMode;
        set
        {
            if (value)
            {
                AddToAutoPlayReplaceMode = false;
            }
        }
    }

    [ObservableProperty]
    private bool addToAutoPlayPlayNow = true;

    /// <summary>
    /// Tracks captured when the dialog opens and held until it is confirmed or cancelled.
    /// </summary>
    private IReadOnlyList<LibraryTrack> _pendingAddToAutoPlayTracks = Array.Empty<LibraryTrack>();

    [RelayCommand]
    private void PushSelectedPlaylistToAutoPlay()
    {
        var node = SelectedNode;
        if (node is null || !CanPushSelectedPlaylist)
        {
            return;
        }

        // Captured at open time, so a rebuild while the dialog is open does not change what will
        // be pushed.
        _pendingAddToAutoPlayTracks = node.Tracks;
        var loc = LocalizationService.Instance;
        // Folders get the folder message; non-folders without a PlaylistId get the iTunes message;
        // the rest are user playlists.
        var messageKey = node.IsFolder
            ? "add_folder_to_auto_playlist_confirm"
            : node.PlaylistId is null
                ? "add_itunes_playlist_to_auto_playlist_confirm"
                : "add_user_playlist_to_auto_playlist_confirm";
        AddToAutoPlayMessage = loc.Format(messageKey, node.Name);
        // Each opening resets both choices to replace and play now.
        AddToAutoPlayReplaceMode = true;
        AddToAutoPlayPlayNow = true;
        IsAddToAutoPlayDialogOpen = true;
    }

    [RelayCommand]
    private void ConfirmAddToAutoPlay()
    {
        // Values are read before the dialog state is cleared, so the callback gets the choices as
        // confirmed. An empty list closes the dialog without invoking it.
        var tracks = _pendingAddToAutoPlayTracks;
        var replace = AddToAutoPlayReplaceMode;
        var playNow = AddToAutoPlayPlayNow;
        _pendingAddToAutoPlayTracks = Array.Empty<LibraryTrack>();
        IsAddToAutoPlayDialogOpen = false;
        if (tracks.Count > 0)
        {
            AddToAutoPlayConfirmed?.Invoke(tracks, replace, playNow);
        }
    }

    [RelayCommand]
    private void CancelAddToAutoPlay()
    {
        _pendingAddToAutoPlayTracks = Array.Empty<LibraryTrack>();
        IsAddToAutoPlayDialogOpen = false;
    }

    [ObservableProperty]
    private LibraryNodeViewModel? selectedNode;

    [ObservableProperty]
    private LibraryTrackViewModel? selectedTrack;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private bool isCreatingPlaylist;

    [ObservableProperty]
    private string newPlaylistName = string.Empty;

    [ObservableProperty]
    private bool isRenaming;

    [ObservableProperty]
    private string renameText = string.Empty;

    [ObservableProperty]
    private bool isConfirmingAction;

    [ObservableProperty]
    private string confirmTitle = string.Empty;

    [ObservableProperty]
    private string confirmMessage = string.Empty;

    [ObservableProperty]
    private string confirmNote = string.Empty;

    [ObservableProperty]
    private string confirmButtonText = string.Empty;

    /// <summary>
    /// Default title, matching the iTunes root's name; OnSelectedNodeChanged restores it when
    /// nothing is selected.
    /// </summary>
    [ObservableProperty]
    private string libraryTitle = "iTunes 音乐库";

    /// <summary>
    /// Single slot: a new RequestConfirmation replaces any action that was never confirmed.
    /// </summary>
    private Action? _pendingConfirmAction;

    public event EventHandler? NodeLocateRequested;

    /// <summary>
    /// Stays true until the view calls ClearNodeToReveal, so a view that handles the event late can
    /// still see that a reveal is wanted.
    /// </summary>
    public bool NodeRevealPending { get; private set; }

    public void ClearNodeToReveal() => NodeRevealPending = false;

    private void RequestNodeReveal()
    {
        NodeRevealPending = true;
        NodeLocateRequested?.Invoke(this, EventArgs.Empty);
    }

    [ObservableProperty]
    private string statusText = "Import an iTunes XML library or add a music folder";

    [ObservableProperty]
    private string userMusicFolder = string.Empty;

    public string UserMusicFolderDisplay =>
        string.IsNullOrWhiteSpace(UserMusicFolder)
            ? LocalizationService.Instance["settings_not_selected"]
            : UserMusicFolder;

    [ObservableProperty]
    private string itunesXmlFile = string.Empty;

    public string ItunesXmlDisplay =>
        string.IsNullOrWhiteSpace(ItunesXmlFile)
            ? LocalizationService.Instance["settings_not_selected"]
            : Path.GetFileName(ItunesXmlFile);

    [ObservableProperty]
    private bool isImporting;
    [ObservableProperty]
    private string importMessage = string.Empty;
    [ObservableProperty]
    private double importProgress;
    /// <summary>
    /// Example: a progress of 0.257 formats as "26%".
    /// </summary>
    public string ImportPercentText => $"{ImportProgress * 100:0}%";

    /// <summary>
    /// Copies the node's tracks, so reorder swaps in _allTracks do not change the node's own list.
    /// Clearing SearchText triggers a filter only if it changed, so ApplyFilter is called again to
    /// cover an already-empty search. A selection made outside RebuildNodes that is not the session
    /// target abandons the pending restore. When it is the target, the path is kept and later
    /// rebuilds keep reselecting it.
    /// </summary>
    partial void OnSelectedNodeChanged(LibraryNodeViewModel? value)
    {
        OnPropertyChanged(nameof(IsCurrentListFolder));
        OnPropertyChanged(nameof(CanEditSelectedPlaylist));
        OnPropertyChanged(nameof(CanPushSelectedPlaylist));
        _allTracks = value?.Tracks.ToList() ?? [];
        SearchText = string.Empty;
        ApplyFilter();
        if (value is null)
        {
            LibraryTitle = "iTunes 音乐库";
            return;
        }

        LibraryTitle = value.Name;
        if (!_rebuildingNodes && _sessionRestorePath is not null
                && !IsSessionTarget(value))
        {
            _sessionRestorePath = null;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnConfirmNoteChanged(string value) => OnPropertyChanged(nameof(HasConfirmNote));

    partial void OnAddToAutoPlayReplaceModeChanged(bool value) => OnPropertyChanged(nameof(AddToAutoPlayAppendMode));

    partial void OnUserMusicFolderChanged(string value)
    {
        // The local folder index is relative to the music folder, so it must be rebuilt for a new
        // one.
        _localIndex = null;
        OnPropertyChanged(nameof(UserMusicFolderDisplay));
    }

    partial void OnItunesXmlFileChanged(string value) => OnPropertyChanged(nameof(ItunesXmlDisplay));

    partial void OnImportProgressChanged(double value) => OnPropertyChanged(nameof(ImportPercentText));

    [RelayCommand]
    private void CreatePlaylist()
    {
        NewPlaylistName = string.Empty;
        IsCreatingPlaylist = true;
    }

    [RelayCommand]
    private void ConfirmCreatePlaylist()
    {
        // A name that is blank after trimming keeps the editor open and creates nothing.
        var name = NewPlaylistName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // New playlists go inside the selected repository folder; local-music and iTunes folders
        // have no PlaylistId, so the playlist then goes to the top level.
        var parentId = SelectedNode is { IsFolder: true, PlaylistId: { } id } ? id : (long?)null;
        _repository.CreatePlaylist(name, parentId, isFolder: false);
        IsCreatingPlaylist = false;
        NewPlaylistName = string.Empty;
        RebuildNodes();
        StatusText = "Created " + name;
    }

    [RelayCommand]
    private void CancelCreatePlaylist()
    {
        IsCreatingPlaylist = false;
        NewPlaylistName = string.Empty;
    }

    [RelayCommand]
    private void CreateFolder()
    {
        // Same parent rule as ConfirmCreatePlaylist. The default name ends with the current time,
        // so folders created at different seconds get different names.
        var parentId = SelectedNode is { IsFolder: true, PlaylistId: { } id } ? id : (long?)null;
        _repository.CreatePlaylist($"新文件夹 {DateTime.Now:HHmmss}", parentId, isFolder: true);
        RebuildNodes();
        StatusText = "Folder created";
    }

    [RelayCommand]
    private void DeleteSelectedPlaylist()
    {
        // Only nodes with a PlaylistId can be deleted; deletion waits for ConfirmAction, with the
        // id captured now.
        if (SelectedNode?.PlaylistId is not { } id)
        {
            return;
        }

        var node = SelectedNode;
        var loc = LocalizationService.Instance;
        RequestConfirmation(
            loc["delete_this_playlist"],
            loc["delete_confirm"].Replace("%s", node.Name),
            loc["delete_playlist_keeps_files"],
            loc["delete"],
            () =>
            {
                _repository.DeletePlaylist(id);
                RebuildNodes();
                StatusText = "Playlist deleted";
            });
    }

    /// <summary>
    /// Fills the shared confirmation dialog and stores the action that ConfirmAction will run.
    /// </summary>
    private void RequestConfirmation(string title, string message, string note, string buttonText, Action action)
    {
        ConfirmTitle = title;
        ConfirmMessage = message;
        ConfirmNote = note;
        ConfirmButtonText = buttonText;
        _pendingConfirmAction = action;
        IsConfirmingAction = true;
    }

    [RelayCommand]
    private void ConfirmAction()
    {
        // The slot is cleared before the action runs, so an action that requests a new
        // confirmation keeps it.
        var action = _pendingConfirmAction;
        _pendingConfirmAction = null;
        IsConfirmingAction = false;
        action?.Invoke();
    }

    [RelayCommand]
    private void CancelAction()
    {
        _pendingConfirmAction = null;
        IsConfirmingAction = false;
    }

    public Action<LibraryTrackViewModel>? TrackRemovedFromPlaylist { get; set; }

    /// <summary>
    /// Returns true when a confirmation was requested, not when the track was removed. The playlist
    /// id and track are captured now, so confirming after the selection changed still removes from
    /// the original playlist. The track is matched by FilePath.
    /// </summary>
    public bool RemoveTrackFromCurrentPlaylist(LibraryTrackViewModel track)
    {
        if (SelectedNode is not { IsFolder: false, PlaylistId: { } playlistId })
        {
            return false;
        }

        var loc = LocalizationService.Instance;
        RequestConfirmation(
            loc["confirm_remove_title"],
            loc["confirm_remove_message"],
            string.Empty,
            loc["remove_btn"],
            () =>
            {
                _repository.RemoveTrack(playlistId, track.Track.FilePath);
                RebuildNodes();
                StatusText = "Track removed from playlist";
                TrackRemovedFromPlaylist?.Invoke(track);
            });
        return true;
    }
    [RelayCommand]
    private void BeginRename()
    {
        // Renaming needs a PlaylistId, so repository folders can be renamed too, but iTunes and
        // local nodes cannot.
        if (SelectedNode?.PlaylistId is null)
        {
            return;
        }

        RenameText = SelectedNode.Name;
        IsRenaming = true;
    }

    [RelayCommand]
    private void ConfirmRename()
    {
        // A blank name closes the editor without renaming.
        if (SelectedNode?.PlaylistId is not { } id || string.IsNullOrWhiteSpace(RenameText))
        {
            IsRenaming = false;
            return;
        }

        _repository.RenamePlaylist(id, RenameText.Trim());
        IsRenaming = false;
        RebuildNodes();
        StatusText = "Playlist renamed";
    }

    [RelayCommand]
    private void CancelRename()
    {
        IsRenaming = false;
    }

    [RelayCommand]
    private void MoveSelectedTrackUp()
    {
        MoveSelectedTrack(-1);
    }

    [RelayCommand]
    private void MoveSelectedTrackDown()
    {
        MoveSelectedTrack(1);
    }

    [RelayCommand]
    private void RemoveSelectedTrack()
    {
        if (SelectedTrack is null)
        {
            return;
        }

        RemoveTrackFromCurrentPlaylist(SelectedTrack);
    }

    /// <summary>
    /// Swaps the selected track with its neighbour in the unfiltered list, matched by FilePath.
    /// Example: a track at index 2 with delta -1 trades places with index 1; at index 0 an upward
    /// move does nothing. With a search active, the neighbour may be a hidden track.
    /// </summary>
    private void MoveSelectedTrack(int delta)
    {
        if (SelectedNode?.PlaylistId is not { } id || SelectedTrack is null)
        {
            return;
        }

        var index = _allTracks.FindIndex(t => t.FilePath == SelectedTrack.Track.FilePath);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= _allTracks.Count)
        {
            return;
        }

        (_allTracks[index], _allTracks[target]) = (_allTracks[target], _allTracks[index]);
        // Saves the whole order as file paths; RebuildNodes then reloads the playlist from the
        // repository.
        _repository.SaveOrder(id, _allTracks.Select(t => t.FilePath).ToList());
        RebuildNodes();
        StatusText = "Track order saved";
    }

    [RelayCommand]
    private void AddTrackToSelectedPlaylist(LibraryTrackViewModel? track)
    {
        // Only non-folder repository playlists accept tracks.
        if (track is null || SelectedNode?.PlaylistId is not { } id || SelectedNode.IsFolder)
        {
            return;
        }

        _repository.AddTrack(id, track.Track);
        RebuildNodes();
        StatusText = "Added " + track.Title;
    }

    /// <summary>
    /// Parses synchronously and lets parse errors reach the caller. It neither sets ItunesXmlFile
    /// nor saves the path.
    /// </summary>
    public void LoadItunes(string path)
    {
        _itunes = ItunesLibraryParser.ParseFile(path);
        RebuildNodes();
        StatusText = $"{_itunes.Tracks.Count} tracks · {_itunes.Playlists.Count} playlists";
    }

    /// <summary>
    /// Removes the source, then inserts it at the target's old index. Moving down lands after the
    /// target; moving up lands before it. Example: in [A,B,C,D], A dropped on C gives [B,C,A,D]; D
    /// dropped on B gives [A,D,B,C].
    /// </summary>
    public void MoveTrackTo(LibraryTrackViewModel source, LibraryTrackViewModel target)
    {
        if (SelectedNode?.PlaylistId is not { } id)
        {
            StatusText = "拖拽排序仅支持用户歌单";
            return;
        }

        var sourceIndex = _allTracks.FindIndex(t => t.FilePath == source.Track.FilePath);
        var targetIndex = _allTracks.FindIndex(t => t.FilePath == target.Track.FilePath);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return;
        }

        var item = _allTracks[sourceIndex];
        _allTracks.RemoveAt(sourceIndex);
        _allTracks.Insert(targetIndex, item);
        _repository.SaveOrder(id, _allTracks.Select(t => t.FilePath).ToList());
        RebuildNodes();
        StatusText = "Track order saved";
    }

    public void MoveTrackToIndex(LibraryTrackViewModel source, int targetIndex)
    {
        if (SelectedNode?.PlaylistId is not { } id)
        {
            StatusText = "拖拽排序仅支持用户歌单";
            return;
        }

        var sourceIndex = _allTracks.FindIndex(t => t.FilePath == source.Track.FilePath);
        if (sourceIndex < 0)
        {
            return;
        }

        // The index is clamped and applied after removal. Example: in [A,B,C], moving A to 5
        // clamps to 2, and [B,C] becomes [B,C,A]. A found source means the list is not empty, so
        // Count - 1 is never negative.
        var destination = Math.Clamp(targetIndex, 0, _allTracks.Count - 1);
        if (sourceIndex == destination)
        {
            return;
        }

        var item = _allTracks[sourceIndex];
        _allTracks.RemoveAt(sourceIndex);
        _allTracks.Insert(destination, item);
        _repository.SaveOrder(id, _allTracks.Select(t => t.FilePath).ToList());
        RebuildNodes();
        StatusText = "Track order saved";
    }


    /// <summary>
    /// Returns the root-to-selection chain as identity records for saving a session, or an empty
    /// list when nothing is selected or the selection is not in the tree.
    /// </summary>
    public IReadOnlyList<LibraryNodeSessionState> GetSelectedNodePath()
    {
        var chain = new List<LibraryNodeViewModel>();
        if (SelectedNode is null || !TryCollectPath(Nodes, SelectedNode, chain))
        {
            return Array.Empty<LibraryNodeSessionState>();
        }

        return chain.Select(n => new LibraryNodeSessionState(
                n.Name, n.IconKey, n.PlaylistId, n.IsRoot)).ToList();
    }

    /// <summary>
    /// The path is stored even when it cannot be resolved yet, so rebuilds after background iTunes
    /// or folder loads retry it up to MaxRestoreTries times. Returns true only when it resolves
    /// now.
    /// </summary>
    public bool RestoreSelectedNode(IReadOnlyList<LibraryNodeSessionState> path)
    {
        if (path is null || path.Count == 0)
        {
            return false;
        }

        _sessionRestorePath = path;
        _pendingRestoreTries = 0;
        var target = TryResolveNodePath(path);
        if (target is null)
        {
            return false;
        }

        ExpandAncestors(target);
        SelectedNode = target;
        RequestNodeReveal();
        return true;
    }

    /// <summary>
    /// Walks the tree one level per step. A step with a PlaylistId matches by id; otherwise it
    /// matches a node with no PlaylistId by icon and exact name. Each scanned node loads its lazy
    /// children so local folders can be descended. Each matched node, the target included, is
    /// expanded. A null or empty path gives null.
    /// </summary>
    private LibraryNodeViewModel? TryResolveNodePath(
        IReadOnlyList<LibraryNodeSessionState> path)
    {
        if (path is null || path.Count == 0)
        {
            return null;
        }

        IEnumerable<LibraryNodeViewModel> level = Nodes;
        LibraryNodeViewModel? last = null;
        foreach (var step in path)
        {
            LibraryNodeViewModel? match = null;
            foreach (var node in level)
            {
                node.EnsureChildrenLoaded();
                var sameIdentity = step.PlaylistId is { } id
                    ? node.PlaylistId == id
                    : node.PlaylistId is null && node.IconKey == step.IconKey
                        && string.Equals(node.Name, step.Name, StringComparison.Ordinal);
                if (sameIdentity)
                {
                    match = node;
                    break;
                }
            }

            if (match is null)
            {
                return null;
            }

            match.IsExpanded = true;
            last = match;
            level = match.Children;
        }

        return last;
    }

    /// <summary>
    /// Expands every ancestor but leaves the node itself as it is.
    /// </summary>
    private void ExpandAncestors(LibraryNodeViewModel node)
    {
        var chain = new List<LibraryNodeViewModel>();
        if (!TryCollectPath(Nodes, node, chain))
        {
            return;
        }

        foreach (var ancestor in chain)
        {
            if (!ReferenceEquals(ancestor, node))
            {
                ancestor.IsExpanded = true;
            }
        }
    }

    /// <summary>
    /// True only when the node's chain has the same length as the session path and every step
    /// matches under the identity rule of TryResolveNodePath.
    /// </summary>
    private bool IsSessionTarget(LibraryNodeViewModel node)
    {
        if (_sessionRestorePath is null || node is null)
        {
            return false;
        }

        var chain = new List<LibraryNodeViewModel>();
        if (!TryCollectPath(Nodes, node, chain) || chain.Count != _sessionRestorePath.Count)
        {
            return false;
        }

        for (var i = 0; i < chain.Count; i++)
        {
            var step = _sessionRestorePath[i];
            var candidate = chain[i];
            var sameIdentity = step.PlaylistId is { } id
                ? candidate.PlaylistId == id
                : candidate.PlaylistId is null && candidate.IconKey == step.IconKey
                    && string.Equals(candidate.Name, step.Name, StringComparison.Ordinal);
            if (!sameIdentity)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Depth-first search with backtracking. On success, chain holds the nodes from the root down
    /// to the target; on failure, the entries it added are removed again. Only loaded Children are
    /// searched.
    /// </summary>
    private static bool TryCollectPath(
        IEnumerable<LibraryNodeViewModel> nodes,
        LibraryNodeViewModel target,
        List<LibraryNodeViewModel> chain)
    {
        foreach (var node in nodes)
        {
            chain.Add(node);
            if (ReferenceEquals(node, target))
            {
                return true;
            }

            if (TryCollectPath(node.Children, target, chain))
            {
                return true;
            }

            chain.RemoveAt(chain.Count - 1);
        }

        return false;
    }
    /// <summary>
    /// Rebuilds every root from current data, then chooses the selection in this order: the session
    /// target, the node with the previous PlaylistId, a node with no PlaylistId and the previous
    /// icon and name, the first non-folder child of the user root, and finally the first node with
    /// tracks.
    /// </summary>
    private void RebuildNodes()
    {
        _rebuildingNodes = true;
        var previous = SelectedNode;
        Nodes.Clear();
        if (_itunes is not null)
        {
            var itunesRoot = new LibraryNodeViewModel("iTunes 音乐库", _itunes.Tracks, "IconItunesLibrary", null, false, false, null, true, true);
            // Persistent ids of all playlists; a playlist whose parent id is not among them is
            // shown at the top level instead of being lost.
            var ids = _itunes.Playlists.Select(p => p.PersistentId).Where(
                    id => !string.IsNullOrEmpty(id)).ToHashSet(StringComparer.Ordinal);
            foreach (var playlist in _itunes.Playlists
                         .Where(p => string.IsNullOrEmpty(p.ParentPersistentId) || !ids.Contains(p.ParentPersistentId))
                         .OrderBy(p => p.OrderIndex))
            {
                AddItunesPlaylistNode(itunesRoot, playlist, _itunes.Playlists);
            }

            Nodes.Add(itunesRoot);
        }

        Nodes.Add(BuildLocalMusicRoot());
        var userRoot = new LibraryNodeViewModel(
            "我的歌单", [], "IconUserPlaylist", null, false, true, null, true, true);
        var records = _repository.GetPlaylists();
        foreach (var playlist in records.Where(p => p.ParentId is null))
        {
            userRoot.Children.Add(BuildUserNode(playlist, records));
        }

        Nodes.Add(userRoot);
        // Sort key: local music root 0, user root 1, the rest (the iTunes root) 2. OrderBy is
        // stable, so equal keys keep their order.
        var ordered = Nodes
            .OrderBy(n => n.IsRoot && n.IconKey == "IconLocalMusic" ? 0 : n.IsUserRoot ? 1 : 2).ToList();
        Nodes.Clear();
        foreach (var node in ordered)
        {
            Nodes.Add(node);
        }

        var previousId = previous?.PlaylistId;
        var restored = previousId is { } prevId
            ? Nodes.SelectMany(Flatten).FirstOrDefault(n => n.PlaylistId is { } nid && nid == prevId)
            : null;
        var restoredBuiltin = restored
                ?? (previous is null
                    ? null
                    : Nodes.SelectMany(Flatten).FirstOrDefault(n => n.PlaylistId is null
                        && n.IconKey == previous.IconKey
                        && string.Equals(n.Name, previous.Name, StringComparison.Ordinal)));
        var firstUserPlaylist = ordered.FirstOrDefault(n => n.IsUserRoot)
            ?.Children.FirstOrDefault(n => !n.IsFolder);
        // Passes null when no restore is pending; TryResolveNodePath returns null for that. Each
        // failure with a pending path counts toward MaxRestoreTries.
        var sessionTarget = TryResolveNodePath(_sessionRestorePath!);
        if (sessionTarget is null && _sessionRestorePath is not null)
        {
            if (++_pendingRestoreTries >= MaxRestoreTries)
            {
                _sessionRestorePath = null;
            }
        }

        SelectedNode = sessionTarget
            ?? restoredBuiltin
            ?? firstUserPlaylist
            ?? Nodes.SelectMany(Flatten)
                .FirstOrDefault(n => n.Tracks.Count > 0);
        if (SelectedNode is not null)
        {
            ExpandAncestors(SelectedNode);
        }

        if (sessionTarget is not null)
        {
            RequestNodeReveal();
        }
        _rebuildingNodes = false;
    }


    /// <summary>
    /// The lambda captures the index current now, so folders expanded later are built from it. The
    /// first level is loaded at once.
    /// </summary>
    private LibraryNodeViewModel BuildLocalMusicRoot()
    {
        var index = EnsureLocalIndex();
        var node = new LibraryNodeViewModel(
            "本地音乐",
            _localTracks,
            "IconLocalMusic",
            null,
            false,
            isRoot: true,
            lazyChildren: () => BuildLocalChildren(index, string.Empty),
            hasChildren: index.Folders.Count > 0);
        node.EnsureChildrenLoaded();
        return node;
    }

    private LocalMusicFolderIndex EnsureLocalIndex()
    {
        // Cached until ReplaceLocalTracks or a change of music folder sets it to null.
        _localIndex ??= LocalMusicFolderIndex.Build(UserMusicFolder, _localTracks);
        return _localIndex;
    }

    /// <summary>
    /// Looks up a folder by relative path and makes one lazy node per subfolder. Each node loads
    /// its own children later by calling back with its RelativePath. A missing folder or one
    /// without subfolders gives an empty list.
    /// </summary>
    private IReadOnlyList<LibraryNodeViewModel> BuildLocalChildren(
        LocalMusicFolderIndex index,
        string parentRelative)
    {
        var folder = index.Find(parentRelative);
        if (folder is null || folder.Children.Count == 0)
        {
            return Array.Empty<LibraryNodeViewModel>();
        }

        var result = new List<LibraryNodeViewModel>(folder.Children.Count);
        foreach (var child in folder.Children)
        {
            var current = child;
            result.Add(new LibraryNodeViewModel(
                current.Name,
                current.Tracks,
                "IconFolderOpen",
                null,
                isFolder: true,
                isRoot: false,
                lazyChildren: () => BuildLocalChildren(index, current.RelativePath),
                hasChildren: current.Children.Count > 0));
        }

        return result;
    }
    /// <summary>
    /// Folder playlists get no tracks of their own. Children are the playlists whose
    /// ParentPersistentId equals this one's id, in OrderIndex order, added recursively. A playlist
    /// without a PersistentId cannot have children.
    /// </summary>
    private static void AddItunesPlaylistNode(LibraryNodeViewModel parent, LibraryPlaylist playlist, IReadOnlyList<LibraryPlaylist> all)
    {
        var node = new LibraryNodeViewModel(playlist.Name, playlist.IsFolder ? Array.Empty<LibraryTrack>() : playlist.Tracks, playlist.IsFolder ? "IconFolderOpen" : "IconPlaylist", null, playlist.IsFolder);
        parent.Children.Add(node);
        if (string.IsNullOrEmpty(playlist.PersistentId))
        {
            return;
        }

        foreach (var child in all.Where(p => string.Equals(p.ParentPersistentId, playlist.PersistentId, StringComparison.Ordinal)).OrderBy(p => p.OrderIndex))
        {
            AddItunesPlaylistNode(node, child, all);
        }
    }

    /// <summary>
    /// Builds a repository playlist and its descendants by matching ParentId recursively. Each
    /// playlist loads its tracks from the repository once per rebuild.
    /// </summary>
    private LibraryNodeViewModel BuildUserNode(PlaylistRecord playlist, IReadOnlyList<PlaylistRecord> records)
    {
        var node = new LibraryNodeViewModel(playlist.Name, _repository.GetTracks(playlist.Id), playlist.IsFolder ? "IconFolderOpen" : "IconPlaylist", playlist.Id, playlist.IsFolder, coverPath: playlist.CoverPath);
        foreach (var child in records.Where(p => p.ParentId == playlist.Id))
        {
            node.Children.Add(BuildUserNode(child, records));
        }

        return node;
    }

    /// <summary>
    /// Yields the node first, then its loaded descendants depth-first.
    /// </summary>
    private static IEnumerable<LibraryNodeViewModel> Flatten(LibraryNodeViewModel node)
    {
        yield return node;
        foreach (var child in node.Children)
        {
            foreach (var item in Flatten(child))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Filters on the trimmed query, ignoring case under the current culture, across title, artist
    /// and album. A null artist or album does not match. Example: "love" matches the title "Lovely
    /// Day". Every track is wrapped in a new view model each time.
    /// </summary>
    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        var tracks = query.Length == 0
            ? _allTracks
            : _allTracks.Where(t => t.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || (t.Artist?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
                || (t.Album?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false));
        Tracks.ReplaceAll(tracks.Select(track => new LibraryTrackViewModel(track)));
    }
}
