/*
 * Exercises the library view model against a real PlaylistRepository whose database file sits in a
 * fresh temp folder for each test. It covers iTunes XML import and search, folder scanning,
 * playlist editing that survives reopening the same database, drag reordering feeding the
 * auto-play push, track detail loading a deck, and LRC lyrics timing. The file and folder pickers
 * are replaced by delegates that return fixed paths, so commands run with no dialog. A recursive
 * flattener lets assertions find nodes at any depth of the tree. A helper builds a three-track
 * playlist through the same commands a user would trigger.
 */
using Avalonia.Headless.XUnit;
using EventPlayerDesktop.App.ViewModels;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Library;

namespace EventPlayerDesktop.Tests;

/// <summary>The library, playlists, track detail and lyrics through their view models and the real repository.</summary>
public class LibraryTests
{
    /// <summary>
    /// Two tracks and a folder "Events" whose child "Gala" is linked to it by Parent Persistent ID
    /// F1; Gala lists track 2 before track 1, so the import must keep playlist item order rather
    /// than Track ID order.
    /// </summary>
    private const string ItunesXml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <plist version="1.0"><dict>
          <key>Tracks</key><dict>
            <key>1</key><dict><key>Track ID</key><integer>1</integer><key>Name</key><string>Opening</string><key>Artist</key><string>House Band</string></dict>
            <key>2</key><dict><key>Track ID</key><integer>2</integer><key>Name</key><string>Closing</string><key>Artist</key><string>Guest DJ</string></dict>
          </dict>
          <key>Playlists</key><array>
            <dict><key>Name</key><string>Events</string><key>Playlist Persistent ID</key><string>F1</string><key>Folder</key><true/></dict>
            <dict><key>Name</key><string>Gala</string><key>Playlist Persistent ID</key><string>P1</string><key>Parent Persistent ID</key><string>F1</string>
              <key>Playlist Items</key><array><dict><key>Track ID</key><integer>2</integer></dict><dict><key>Track ID</key><integer>1</integer></dict></array></dict>
          </array>
        </dict></plist>
        """;

    /// <summary>
    /// The two delegates take the place of the XML file picker and the music folder picker; the
    /// null-forgiving operators let a test that passes nothing hand null through. Each test passes
    /// its own db path, so libraries share nothing unless a test reopens the same file.
    /// </summary>
    private static LibraryViewModel NewLibrary(string db, string? xml = null, string? folder = null)
        => new(new PlaylistRepository(db), () => Task.FromResult(xml!), () => Task.FromResult(folder!));

    /// <summary>
    /// Depth-first: each node comes before its descendants, recursing through Children, so a lookup
    /// by name reaches folders and nested playlists alike; Single also requires that name to be
    /// unique across the whole tree.
    /// </summary>
    private static IEnumerable<LibraryNodeViewModel> All(IEnumerable<LibraryNodeViewModel> nodes)
        => nodes.SelectMany(n => new[] { n }.Concat(All(n.Children)));

    private static void CreatePlaylistOfABC(LibraryViewModel library, string name)
    {
        // Creating is two-step: the command opens naming, the name is set, and the confirm command
        // makes the playlist.
        library.CreatePlaylistCommand.Execute(null);
        library.NewPlaylistName = name;
        library.ConfirmCreatePlaylistCommand.Execute(null);
        library.SelectedNode = All(library.Nodes).Single(n => n.Name == name);
        foreach (var title in new[] { "a", "b", "c" })
            library.AddTrackToSelectedPlaylistCommand.Execute(new LibraryTrackViewModel(new LibraryTrack($"/m/{title}.wav", $"/m/{title}.wav", title)));
    }

    [AvaloniaFact]
    public async Task ItunesImportBuildsTheTreeAndSearchFilters()
    {
        var xml = Path.Combine(TestFiles.NewFolder(), "Library.xml");
        File.WriteAllText(xml, ItunesXml);
        var library = NewLibrary(Path.Combine(TestFiles.NewFolder(), "library.db"), xml);
        await library.ImportItunesCommand.ExecuteAsync(null);

        var gala = All(library.Nodes).Single(n => n.Name == "Gala");
        Assert.Contains(All(library.Nodes), n => n.Name == "Events" && n.Children.Contains(gala));
        library.SelectedNode = gala;
        // Closing comes first because Gala's items are track 2 then track 1.
        Assert.Equal(["Closing", "Opening"], library.Tracks.Select(t => t.Title));
        // Lowercase "house" matches the artist "House Band", so the filter ignores case and
        // searches the artist as well as the title.
        library.SearchText = "house";
        Assert.Equal("Opening", Assert.Single(library.Tracks).Title);

        // The XML is rewritten in place as invalid, and the failure is expected in StatusText, not
        // as an exception from the command.
        File.WriteAllText(xml, "<plist>broken");
        await library.ImportItunesCommand.ExecuteAsync(null);
        Assert.StartsWith("Import failed", library.StatusText);
    }

    [AvaloniaFact]
    public async Task FolderScanListsTracksAndAnEmptyFolderListsNone()
    {
        var folder = TestFiles.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "Set A"));
        TestFiles.WriteWav(Path.Combine(folder, "Set A", "one.wav"), 0.3);
        // One file sits in a subfolder and one at the top level, so "2 local tracks" shows the
        // scan descends into subfolders.
        TestFiles.WriteWav(Path.Combine(folder, "two.wav"), 0.3);
        var library = NewLibrary(Path.Combine(TestFiles.NewFolder(), "library.db"), folder: folder);
        await library.ImportFolderCommand.ExecuteAsync(null);
        Assert.Equal("2 local tracks", library.StatusText);
        // The scanned folder is also saved through LibraryPathStore.
        Assert.Equal(folder, LibraryPathStore.Load().MusicFolder);

        var empty = NewLibrary(Path.Combine(TestFiles.NewFolder(), "library.db"), folder: TestFiles.NewFolder());
        await empty.ImportFolderCommand.ExecuteAsync(null);
        Assert.Equal("0 local tracks", empty.StatusText);
    }

    [AvaloniaFact]
    public void PlaylistOperationsPersistInLibraryDb()
    {
        var db = Path.Combine(TestFiles.NewFolder(), "library.db");
        var library = NewLibrary(db);
        CreatePlaylistOfABC(library, "Gala Evening");

        library.SelectedNode = All(library.Nodes).Single(n => n.Name == "Gala Evening");
        // Tracks[2] is "c"; moving it up gives a, c, b.
        library.SelectedTrack = library.Tracks[2];
        library.MoveSelectedTrackUpCommand.Execute(null);
        library.BeginRenameCommand.Execute(null);
        library.RenameText = "Gala Night";
        library.ConfirmRenameCommand.Execute(null);
        library.SelectedNode = All(library.Nodes).Single(n => n.Name == "Gala Night");
        // Removing "a" leaves c, b once the action is confirmed.
        library.RemoveTrackFromCurrentPlaylist(library.Tracks.Single(t => t.Title == "a"));
        library.ConfirmActionCommand.Execute(null);

        // A second view model on the same db proves the move, the rename and the removal were
        // written to the database.
        var reopened = NewLibrary(db);
        var node = All(reopened.Nodes).Single(n => n.Name == "Gala Night");
        Assert.Equal(["c", "b"], node.Tracks.Select(t => t.Title));
        reopened.SelectedNode = node;
        reopened.DeleteSelectedPlaylistCommand.Execute(null);
        reopened.ConfirmActionCommand.Execute(null);
        // A third fresh library confirms that the delete was stored, not just applied in memory.
        Assert.DoesNotContain(All(NewLibrary(db).Nodes), n => n.Name == "Gala Night");
    }

    [AvaloniaFact]
    public void DragReorderIsTheOrderTheNodeAndAutoPlayPushUse()
    {
        var library = NewLibrary(Path.Combine(TestFiles.NewFolder(), "library.db"));
        CreatePlaylistOfABC(library, "Set");

        // Moving "a" from index 0 to index 2 gives b, c, a.
        library.MoveTrackToIndex(library.Tracks[0], 2);
        // Selecting another node and then reselecting "Set" makes Tracks come from the node again,
        // so the assertion sees the stored order.
        library.SelectedNode = library.Nodes[0];
        library.SelectedNode = All(library.Nodes).Single(n => n.Name == "Set");
        Assert.Equal(["b", "c", "a"], library.Tracks.Select(t => t.Title));
        IReadOnlyList<LibraryTrack>? pushed = null;
        // The callback keeps only the track list; its other two arguments are ignored.
        library.AddToAutoPlayConfirmed = (tracks, _, _) => pushed = tracks;
        library.PushSelectedPlaylistToAutoPlayCommand.Execute(null);
        library.ConfirmAddToAutoPlayCommand.Execute(null);
        Assert.Equal(["b", "c", "a"], pushed!.Select(t => t.Title));
    }

    [AvaloniaFact]
    public void TrackDetailLoadsTheChosenDeck()
    {
        // The whole main window view model is used, since track detail loads into the shared
        // decks.
        using var vm = new MainWindowViewModel();
        var wav = TestFiles.WriteWav(Path.Combine(TestFiles.NewFolder(), "detail.wav"), 1);
        vm.Library.OpenTrackDetail(new LibraryTrackViewModel(new LibraryTrack(wav, wav, "detail")));
        Assert.True(vm.IsTrackDetailOpen);
        vm.TrackDetail!.LoadToT2Command.Execute(null);
        // Loading to T2 closes the detail, and the track lands on Decks[1], the second deck.
        Assert.False(vm.IsTrackDetailOpen);
        Assert.Equal((nameof(DeckPlaybackState.Loaded), "detail"), (vm.Decks[1].StateText, vm.Decks[1].Title));
    }

    [Fact]
    public void LyricsLineFollowsThePosition()
    {
        var lrc = Path.Combine(TestFiles.NewFolder(), "song.lrc");
        // The offset is +500 ms and [ti:] is metadata, not a line; the chorus carries two
        // timestamps and becomes two lines, so sorted by time the list is first 1.0, chorus 3.5,
        // verse 5.0, chorus 10.0.
        File.WriteAllLines(lrc, ["[ti:Song]", "[offset:+500]", "[00:01.00]first", "[00:03.50][00:10.00]chorus", "[00:05.00]verse"]);
        var lyrics = new LyricsViewModel(() => Task.FromResult<string?>(lrc));
        lyrics.LoadLrc(lrc);
        Assert.Equal(["first", "chorus", "verse", "chorus"], lyrics.Lines.Select(l => l.Text));
        // 0.2 s plus 0.5 s is 0.7 s, still before the first line at 1.0 s, so no line is current.
        lyrics.UpdatePosition(0.2);
        Assert.Null(lyrics.CurrentLine);
        lyrics.UpdatePosition(3.1); // +0.5 s offset reaches 3.6
        Assert.Equal(("chorus", 1), (lyrics.CurrentLine!.Text, lyrics.CurrentIndex));
        // 12 s plus 0.5 s is 12.5 s, past the second chorus at 10.0 s, so index 3 is current, and
        // only that line keeps IsCurrent.
        lyrics.UpdatePosition(12);
        Assert.Equal(3, lyrics.CurrentIndex);
        Assert.True(lyrics.Lines[3].IsCurrent);
        Assert.False(lyrics.Lines[1].IsCurrent);
    }
}
