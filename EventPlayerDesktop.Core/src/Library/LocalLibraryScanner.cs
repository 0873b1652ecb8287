/*
 * Finds supported audio files under a folder and reads their tags into LibraryTrack records. Scan
 * first enumerates paths depth-first with an explicit stack, limited by depth and by a visited set
 * keyed by resolved link targets. It then reads tags in parallel into a preallocated array and
 * sorts the result by title. Both phases honour cancellation and report throttled progress.
 * Inaccessible folders are skipped, and unreadable files get fallback metadata rather than failing
 * the scan.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using File = TagLib.File;

namespace EventPlayerDesktop.Core.Library;

/// <summary>
/// While enumerating, only FilesFound is set; while reading, FilesFound and TotalFiles both hold
/// the file count.
/// </summary>
public sealed record LocalScanProgress(
    LocalScanPhase Phase, int FilesFound, int FilesRead = 0, int TotalFiles = 0);

/// <summary>
/// Owns the native file Library scan. Local tracks use their absolute path as the stable ID,
/// so UI commands reference files directly.
/// </summary>
public static class LocalLibraryScanner
{
    /// <summary>
    /// Caps tag-reading concurrency even on machines with more processors.
    /// </summary>
    private const int MaxParallelReaders = 8;
    /// <summary>
    /// The root is depth 0, and a child is pushed only while depth + 1 &lt; 96, so folders at depth
    /// 95 are listed but their subfolders are not.
    /// </summary>
    private const int MaxDirectoryDepth = 96;
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Compared case-insensitively against FileSystemInfo.Extension, so ".MP3" matches.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3", ".aiff", ".aif", ".flac", ".m4a", ".ogg", ".opus",
    };

    public static IReadOnlyList<LibraryTrack> Scan(
        string folder, IProgress<LocalScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A missing folder yields an empty list instead of an exception.
        if (!Directory.Exists(folder)) return Array.Empty<LibraryTrack>();
        var files = EnumerateAudioFiles(folder, progress, cancellationToken);
        return ReadTracks(files, progress, cancellationToken);
    }

    /// <summary>Builds metadata for one selected file without requiring its containing folder.</summary>
    public static LibraryTrack ReadFile(string path) => ReadTrack(path);

    internal static List<string> EnumerateAudioFiles(
        string folder, IProgress<LocalScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var paths = new List<string>();
        var directories = new Stack<(string Path, int Depth)>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var clock = Stopwatch.StartNew();
        // The root is registered before traversal, so a link pointing back to it is not entered
        // again.
        visited.Add(DirectoryKey(new(folder)));
        directories.Push((folder, 0));
        // Recursion is done by hand, and AttributesToSkip is None, so hidden and system entries
        // are included.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None,
            MatchType = MatchType.Simple,
        };
        while (directories.Count > 0)
        {
            // Cancellation is checked once per directory and throws OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            var (directory, depth) = directories.Pop();
            try
            {
                foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos("*", options))
                {
                    if (entry is DirectoryInfo child)
                    {
                        // visited.Add returns false for a folder already reached by another path
                        // or link, which stops cycles.
                        if (depth + 1 < MaxDirectoryDepth && visited.Add(DirectoryKey(child)))
                            directories.Push((child.FullName, depth + 1));
                    }
                    else if (Extensions.Contains(entry.Extension)) paths.Add(entry.FullName);
                }
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // A removed/moved child or a protected folder should not discard the whole scan.
            }
            // Reports at most about once per 120 ms; the unconditional report after the loop gives
            // the final count.
            if (clock.Elapsed >= ProgressInterval)
            {
                clock.Restart();
                progress?.Report(new(LocalScanPhase.Enumerating, paths.Count));
            }
        }
        progress?.Report(new(LocalScanPhase.Enumerating, paths.Count));
        return paths;
    }

    private static List<LibraryTrack> ReadTracks(
        List<string> files, IProgress<LocalScanProgress>? progress, CancellationToken cancellationToken)
    {
        if (files.Count == 0) return new();
        // Each iteration writes only its own slot, so the array needs no lock and keeps the
        // enumeration order until the sort.
        var tracks = new LibraryTrack[files.Count];
        var read = 0;
        var clock = Stopwatch.StartNew();
        var gate = new object();
        var options = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 1, MaxParallelReaders),
        };
        Parallel.For(0, files.Count, options, i =>
        {
            tracks[i] = ReadTrack(files[i]);
            // Interlocked gives each completion a unique count even with parallel readers.
            var current = Interlocked.Increment(ref read);
            // Only counts 32, 64, 96 and so on consider reporting; the lock stops two threads from
            // both restarting the clock, and the report itself happens outside it.
            if (current % 32 != 0) return;
            lock (gate)
            {
                if (clock.Elapsed < ProgressInterval) return;
                clock.Restart();
            }
            progress?.Report(new(LocalScanPhase.ReadingTags, files.Count, current, files.Count));
        });
        // Throws even if cancellation arrived after the last iteration finished, so a cancelled
        // scan never returns a result.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new(LocalScanPhase.ReadingTags, files.Count, files.Count, files.Count));
        // Array.Sort is not stable, so tracks with equal titles may come out in any order.
        Array.Sort(tracks, (left, right) =>
            StringComparer.CurrentCultureIgnoreCase.Compare(left.Title, right.Title));
        return tracks.ToList();
    }

    /// <summary>
    /// Any failure to open or parse the file yields a track titled from the file name, with no
    /// artist or album and zero duration; the path serves as both ID and path.
    /// </summary>
    private static LibraryTrack ReadTrack(string path)
    {
        var fallbackTitle = Path.GetFileNameWithoutExtension(path);
        try
        {
            using var file = File.Create(path);
            var title = string.IsNullOrWhiteSpace(file.Tag.Title) ? fallbackTitle : file.Tag.Title;
            // FirstPerformer may be null, and the track is still kept.
            var artist = file.Tag.FirstPerformer; // Missing ARTIST is not a missing track.
            var album = file.Tag.Album;
            return new(path, path, title, artist, album, file.Properties.Duration);
        }
        catch { return new(path, path, fallbackTitle, null, null, TimeSpan.Zero); }
    }

    /// <summary>
    /// The containing directory and symbolic-link target are one folder for traversal.
    /// Windows can reach a directory through a junction, giving the same physical directory a
    /// different Windows path. Resolving the target makes the recursive scan terminate.
    /// </summary>
    private static string DirectoryKey(DirectoryInfo directory)
    {
        try
        {
            // A reparse point is keyed by its final target, so a junction and its target share one
            // visited entry; read failures fall back to the visible path.
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return (directory.ResolveLinkTarget(returnFinalTarget: true) ?? directory).FullName;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or SecurityException)
        {
            // A stale link may no longer be readable; its visible path is still a safe key.
        }
        return directory.FullName;
    }
}

/// <summary>One local disk folder with the supported files reachable at full depth.</summary>
public sealed class LocalMusicFolder
{
    internal LocalMusicFolder(
        string name, string relativePath,
        IReadOnlyList<LibraryTrack> tracks, IReadOnlyList<LocalMusicFolder> children)
    {
        Name = name;
        RelativePath = relativePath;
        Tracks = tracks;
        Children = children;
    }

    public string Name { get; }
    public string RelativePath { get; }
    public IReadOnlyList<LibraryTrack> Tracks { get; }
    public IReadOnlyList<LocalMusicFolder> Children { get; }
}
