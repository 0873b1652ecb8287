/*
 * Checks the library layer: parsing an iTunes XML export into tracks and nested playlists,
 * converting its file URLs to local paths, and refusing malformed or missing input. It also scans
 * a music folder for tagged audio and builds a folder tree from the result. The remaining tests
 * read embedded cover art, round-trip playlists through a reopened repository file, and check that
 * default artwork is chosen the same way each time for a given path. Fixtures are written to fresh
 * temporary folders, and the scan reports progress synchronously so the phases can be asserted
 * afterwards.
 */
using EventPlayerDesktop.Core.Library;

namespace EventPlayerDesktop.Tests;

public class CoreLibraryTests
{
    /// <summary>
    /// Track 3 has a Distinguished Kind entry and no Location, one playlist is marked Hidden, Sets
    /// is a folder, and Opening is its child that lists tracks 2, 1, 3.
    /// </summary>
    private const string ItunesXml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <plist version="1.0"><dict>
          <key>Tracks</key><dict>
            <key>1</key><dict><key>Track ID</key><integer>1</integer><key>Name</key><string>Intro</string>
              <key>Artist</key><string>Band</string><key>Total Time</key><integer>61000</integer>
              <key>Location</key><string>file:///Users/dj/Music/Intro%20Song.mp3</string></dict>
            <key>2</key><dict><key>Track ID</key><integer>2</integer><key>Name</key><string>Win</string>
              <key>Location</key><string>file://localhost/C:/Music/win.mp3</string></dict>
            <key>3</key><dict><key>Track ID</key><integer>3</integer><key>Name</key><string>Library</string>
              <key>Distinguished Kind</key><integer>4</integer></dict>
          </dict>
          <key>Playlists</key><array>
            <dict><key>Name</key><string>Hidden</string><key>Hidden</key><true/></dict>
            <dict><key>Name</key><string>Sets</string><key>Playlist Persistent ID</key><string>F1</string><key>Folder</key><true/></dict>
            <dict><key>Name</key><string>Opening</string><key>Playlist Persistent ID</key><string>P1</string>
              <key>Parent Persistent ID</key><string>F1</string>
              <key>Playlist Items</key><array><dict><key>Track ID</key><integer>2</integer></dict>
                <dict><key>Track ID</key><integer>1</integer></dict><dict><key>Track ID</key><integer>3</integer></dict></array></dict>
          </array>
        </dict></plist>
        """;

    [Fact]
    public void ItunesParseBuildsTracksAndNestedPlaylists()
    {
        var library = ItunesLibraryParser.ParseXml(ItunesXml);

        // Only two of the three entries become tracks; track 3 is left out.
        Assert.Equal(2, library.Tracks.Count);
        var intro = library.Tracks.Single(t => t.Title == "Intro");
        // Total Time is in milliseconds: 61000 becomes 61 seconds.
        Assert.Equal(TimeSpan.FromSeconds(61), intro.Duration);
        // The hidden playlist is dropped, while both the folder and its child are kept in document
        // order.
        Assert.Equal(["Sets", "Opening"], library.Playlists.Select(p => p.Name));
        var opening = library.Playlists[1];
        Assert.Equal("F1", opening.ParentPersistentId);
        // Playlist order follows Playlist Items (2 then 1), and the reference to the dropped track
        // 3 disappears.
        Assert.Equal(["Win", "Intro"], opening.Tracks.Select(t => t.Title));
    }

    [Fact]
    public void ItunesLocationKeepsPosixRootAndStripsWindowsDriveSlash()
    {
        // Expected paths use the platform separator, so the same assertions hold on Windows and
        // POSIX.
        var sep = Path.DirectorySeparatorChar;
        // A POSIX location keeps its leading separator, and %20 decodes to a space.
        Assert.Equal($"{sep}Users{sep}dj{sep}Music{sep}Intro Song.mp3", ItunesLibraryParser.LocationToPath("file:///Users/dj/Music/Intro%20Song.mp3"));
        // A localhost host is ignored, and the slash before the drive letter is removed.
        Assert.Equal($"C:{sep}Music{sep}win.mp3", ItunesLibraryParser.LocationToPath("file://localhost/C:/Music/win.mp3"));
        Assert.Equal($"C:{sep}Music{sep}a.mp3", ItunesLibraryParser.LocationToPath("file:///C:/Music/a.mp3"));
    }

    [Fact]
    public void ItunesBadXmlIsRefused()
    {
        // A plist without the expected content raises InvalidDataException rather than returning
        // an empty library.
        Assert.Throws<InvalidDataException>(() => ItunesLibraryParser.ParseXml("<plist/>"));
        Assert.Throws<FileNotFoundException>(() => ItunesLibraryParser.ParseFile(Path.Combine(TestFiles.NewFolder(), "none.xml")));
    }

    [Fact]
    public void FolderScanReadsTagsAndBuildsFolderIndex()
    {
        var root = TestFiles.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "House", "Deep"));
        // Nesting the file two levels deep under House/Deep gives the folder index a parent with a
        // child folder.
        var tagged = TestFiles.WriteWav(Path.Combine(root, "House", "Deep", "a.wav"), 0.5);
        using (var file = TagLib.File.Create(tagged))
        {
            // Tag values written here should replace the file-name title and supply the artist.
            file.Tag.Title = "Tagged Title";
            file.Tag.Performers = ["Tag Artist"];
            file.Save();
        }
        TestFiles.WriteWav(Path.Combine(root, "b.wav"), 1);
        // A non-audio file in the root should not produce a track.
        File.WriteAllText(Path.Combine(root, "notes.txt"), "not audio");

        var phases = new List<LocalScanPhase>();
        var tracks = LocalLibraryScanner.Scan(root, new SyncProgress<LocalScanProgress>(p => phases.Add(p.Phase)));

        // Track b has no tags, so its title comes from the file name; the nested file takes its
        // tag title.
        Assert.Equal(["b", "Tagged Title"], tracks.Select(t => t.Title));
        Assert.Equal("Tag Artist", tracks[1].Artist);
        Assert.Equal(1, tracks[0].Duration.TotalSeconds, 2);
        // Progress begins in the enumeration phase and finishes while reading tags.
        Assert.Equal(LocalScanPhase.Enumerating, phases[0]);
        Assert.Equal(LocalScanPhase.ReadingTags, phases[^1]);

        var index = LocalMusicFolderIndex.Build(root, tracks);
        // The root holds one folder, House; Deep sits beneath it and holds the tagged track, while
        // b.wav stays on the root node.
        var house = Assert.Single(index.Folders);
        Assert.Equal("House", house.Name);
        Assert.Equal("Tagged Title", Assert.Single(Assert.Single(house.Children).Tracks).Title);
        Assert.Equal("b", Assert.Single(index.Root.Tracks).Title);
        // A folder that does not exist yields an empty list rather than an exception.
        Assert.Empty(LocalLibraryScanner.Scan(Path.Combine(root, "missing")));
    }

    [Fact]
    public void TrackArtworkReadsEmbeddedCoverAndIsEmptyWithout()
    {
        var path = TestFiles.WriteWav(Path.Combine(TestFiles.NewFolder(), "c.wav"), 0.2);
        // A file without embedded pictures gives an empty array.
        Assert.Empty(TrackArtwork.Load(path));
        byte[] cover = [1, 2, 3, 4];
        using (var file = TagLib.File.Create(path))
        {
            file.Tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(cover)) { Type = TagLib.PictureType.FrontCover, MimeType = "image/png" }];
            file.Save();
        }
        // The loaded artwork matches the picture bytes written above exactly.
        Assert.Equal(cover, TrackArtwork.Load(path));
        // A missing file also gives an empty array instead of throwing.
        Assert.Empty(TrackArtwork.Load(path + ".missing"));
    }

    [Fact]
    public void PlaylistRepositoryCreatesOrdersRenamesDeletesAndPersists()
    {
        var db = Path.Combine(TestFiles.NewFolder(), "library.db");
        var repository = new PlaylistRepository(db);
        // Initialize is called before any other repository call, both here and on the reopened
        // instance.
        repository.Initialize();
        var folder = repository.CreatePlaylist("Sets", isFolder: true);
        var list = repository.CreatePlaylist("Opening", folder);
        foreach (var name in new[] { "a", "b", "c" })
            repository.AddTrack(list, new LibraryTrack($"/m/{name}.wav", $"/m/{name}.wav", name, "Artist", null, TimeSpan.FromSeconds(90)));
        // SaveOrder sets the order c, a, b; removing a then leaves c, b.
        repository.SaveOrder(list, ["/m/c.wav", "/m/a.wav", "/m/b.wav"]);
        repository.RemoveTrack(list, "/m/a.wav");
        // Quotes and an apostrophe check that the name survives storage and reload unchanged.
        repository.RenamePlaylist(list, "Opening's \"set\"");
        repository.UpdateCover(list, "/covers/x.png");

        // A second instance on the same file shows the changes were written to disk, not only kept
        // in memory.
        var reopened = new PlaylistRepository(db);
        reopened.Initialize();
        var records = reopened.GetPlaylists();
        var playlist = records.Single(p => p.Id == list);
        Assert.Equal(("Opening's \"set\"", folder, "/covers/x.png"), (playlist.Name, playlist.ParentId.GetValueOrDefault(), playlist.CoverPath));
        Assert.True(records.Single(p => p.Id == folder).IsFolder);
        var tracks = reopened.GetTracks(list);
        Assert.Equal(["c", "b"], tracks.Select(t => t.Title));
        Assert.Equal(TimeSpan.FromSeconds(90), tracks[0].Duration);

        // Deleting the folder also removes its child playlist and that playlist's tracks.
        reopened.DeletePlaylist(folder);
        Assert.Empty(reopened.GetPlaylists());
        Assert.Empty(reopened.GetTracks(list));
    }

    [Fact]
    public void DefaultArtworkIsStablePerPathAndEmbedded()
    {
        // The same path maps to the same index on every call.
        Assert.Equal(DefaultArtwork.IndexForPath("/music/a.mp3"), DefaultArtwork.IndexForPath("/music/a.mp3"));
        Assert.All(Enumerable.Range(0, DefaultArtwork.Count), i => Assert.NotEmpty(DefaultArtwork.ForIndex(i)));
    }
}

/// <summary>Reports on the calling thread, so a test sees every report before Scan returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
