/*
 * Groups library tracks into a folder tree that mirrors their directories under the music folder.
 * Build maps each track to a relative directory and lets EnsureFolder create that folder and all
 * its ancestors as mutable builders. It then links children to parents and freezes the tree
 * depth-first into LocalMusicFolder nodes. Frozen nodes also go into a case-insensitive
 * dictionary, so Find needs no tree walk.
 */
namespace EventPlayerDesktop.Core.Library;

/// <summary>
/// Read-only view of the local music folder tree. Nodes and relative paths are computed
/// once during Build, so navigation never rewalks the whole library.
/// </summary>
public sealed class LocalMusicFolderIndex
{
    /// <summary>
    /// Its dictionary is empty, so Count is 0 and Find returns null even for the root path.
    /// </summary>
    public static LocalMusicFolderIndex Empty { get; } = new(
        new Dictionary<string, LocalMusicFolder>(StringComparer.OrdinalIgnoreCase),
        new LocalMusicFolder(string.Empty, string.Empty, [], []));

    /// <summary>
    /// Holds the root under the empty string plus every folder node.
    /// </summary>
    private readonly IReadOnlyDictionary<string, LocalMusicFolder> _folders;

    private LocalMusicFolderIndex(
        IReadOnlyDictionary<string, LocalMusicFolder> folders,
        LocalMusicFolder root)
    {
        _folders = folders;
        Root     = root;
    }

    public LocalMusicFolder Root { get; }
    /// <summary>
    /// Top-level folders only; deeper ones come through Children or Find.
    /// </summary>
    public IReadOnlyList<LocalMusicFolder> Folders => Root.Children;
    /// <summary>
    /// Counts the root too, so tracks that all sit in one subfolder give 2.
    /// </summary>
    public int Count => _folders.Count;

    public static LocalMusicFolderIndex Build(string musicFolder, IReadOnlyList<LibraryTrack> tracks)
    {
        if (tracks.Count == 0)
            return Empty;

        var builders = new Dictionary<string, Builder>(StringComparer.OrdinalIgnoreCase)
        {
            [string.Empty] = new(string.Empty, string.Empty),
        };

        foreach (var track in tracks)
        {
            // Tracks outside the music folder get the empty path and land in the root.
            var relative = GetRelativeDirectory(musicFolder, track.FilePath);
            EnsureFolder(builders, relative).Tracks.Add(track);
        }

        // Link each child to its parent now that every ancestor node exists.
        foreach (var builder in builders.Values)
        {
            if (builder.RelativePath.Length == 0)
                continue;

            // Present because EnsureFolder created every prefix of each path.
            var parent = builders[builder.ParentPath];
            parent.ChildPaths.Add(builder.RelativePath);
        }

        var frozen = new Dictionary<string, LocalMusicFolder>(
            builders.Count,
            StringComparer.OrdinalIgnoreCase);

        // Children are frozen before their parent, so each node gets a finished, culture-sorted
        // child list; every node is also stored in frozen.
        LocalMusicFolder Freeze(Builder builder)
        {
            var children = new List<LocalMusicFolder>(builder.ChildPaths.Count);
            foreach (var childPath in builder.ChildPaths)
                children.Add(Freeze(builders[childPath]));

            // Ordinal comparison would put "B" before "a"; culture order keeps the listing natural.
            children.Sort(static (left, right) => StringComparer.CurrentCulture.Compare(left.Name, right.Name));

            var node = new LocalMusicFolder(
                builder.Name,
                builder.RelativePath,
                builder.Tracks,
                children);

            frozen[builder.RelativePath] = node;
            return node;
        }

        // The root reaches every builder, since each other one was linked under its parent above.
        var root = Freeze(builders[string.Empty]);
        return new LocalMusicFolderIndex(frozen, root);
    }

    public static string GetRelativeDirectory(string musicFolder, string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(musicFolder) || string.IsNullOrEmpty(directory))
            return string.Empty;

        try
        {
            // Example: C:\Music with C:\Music\Rock\80s\a.mp3 gives "Rock\80s"; a file directly in
            // C:\Music gives "." and so the root.
            var relative = Path.GetRelativePath(musicFolder, directory);
            // Rooted results, such as another drive, and results starting with ".." (outside the
            // folder) also map to the root.
            if (relative is "." or ""
                || Path.IsPathRooted(relative)
                || relative.StartsWith("..", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            return relative.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    public LocalMusicFolder? Find(string relativePath) =>
        _folders.TryGetValue(relativePath, out var folder) ? folder : null;

    private static Builder EnsureFolder(Dictionary<string, Builder> builders, string relativePath)
    {
        if (builders.TryGetValue(relativePath, out var existing))
            return existing;

        var segments = relativePath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        var currentPath = string.Empty;
        var parent = builders[string.Empty];
        // Walks each prefix: "Rock\80s" ensures "Rock" then "Rock\80s", creating missing nodes and
        // returning the deepest.
        for (var i = 0; i < segments.Length; i++)
        {
            currentPath = i == 0
                ? segments[0]
                : Path.Combine(currentPath, segments[i]);

            if (!builders.TryGetValue(currentPath, out var node))
            {
                node = new Builder(segments[i], currentPath);
                builders[currentPath] = node;
            }

            parent = node;
        }

        return parent;
    }

    /// <summary>
    /// Mutable node used during Build to collect tracks and child paths before freezing.
    /// </summary>
    private sealed class Builder
    {
        public Builder(string name, string relativePath)
        {
            Name         = name;
            RelativePath = relativePath;
        }

        public string Name { get; }
        public string RelativePath { get; }
        public List<LibraryTrack> Tracks { get; } = [];
        public List<string> ChildPaths { get; } = [];
        public string ParentPath
        {
            get
            {
                var separator = RelativePath.LastIndexOfAny(
                    [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
                // Example: "Rock\80s" gives "Rock"; "Rock" has no separator and gives the root's
                // empty path.
                return separator < 0 ? string.Empty : RelativePath[..separator];
            }
        }
    }
}
