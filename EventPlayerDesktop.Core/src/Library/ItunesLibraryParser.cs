/*
 * Turns an iTunes plist XML export into an immutable snapshot of tracks and playlists. ParseFile
 * reads the text and hands it to ParseXml. ParseXml converts the whole plist into nested
 * dictionaries, lists, booleans and strings through ParseDict and ParseValue. It then builds
 * tracks keyed by ID before resolving each playlist's item references against that map, so tracks
 * must be processed first. Progress runs from 0 to 1: reading covers 0 to 0.5, tracks 0.52 to
 * 0.88, and playlists and finishing 0.9 to 1.
 */
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace EventPlayerDesktop.Core.Library;

/// <summary>An immutable Library snapshot read from iTunes.</summary>
public sealed record ItunesLibrary(
    IReadOnlyList<LibraryTrack> Tracks, IReadOnlyList<LibraryPlaylist> Playlists);

/// <summary>Native iTunes XML progress, 0-1 with a localized message key.</summary>
public sealed record ItunesImportProgress(string MessageKey, double Progress);

/// <summary>
/// Reads the legacy iTunes "Export Library..." XML plist.
/// </summary>
public static class ItunesLibraryParser
{
    /// <summary>
    /// Throws FileNotFoundException for a missing path, then reads the whole file into memory,
    /// reporting 0 before and 0.5 after.
    /// </summary>
    public static ItunesLibrary ParseFile(string path, IProgress<ItunesImportProgress>? progress = null)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("iTunes XML not found.", path);
        progress?.Report(new("progress_read_xml", 0));
        var xml = File.ReadAllText(path);
        progress?.Report(new("progress_read_xml", .5));
        return ParseXml(xml, progress);
    }

    public static ItunesLibrary ParseXml(string xml, IProgress<ItunesImportProgress>? progress = null)
    {
        var plist = XDocument.Parse(xml);
        // The plist element must contain a dict child; anything else is rejected with
        // InvalidDataException.
        var root = plist.Root?.Element("dict") ?? throw new InvalidDataException("iTunes XML has no plist/dict root.");
        // The whole document is converted eagerly, and numbers stay as text, so every numeric read
        // goes through GetLong.
        var dict = ParseDict(root);
        // Ordinal keys make playlist references match track IDs exactly; a later track with the
        // same ID overwrites the earlier one.
        var byTrackId = new Dictionary<string, LibraryTrack>(StringComparer.Ordinal);

        if (dict.TryGetValue("Tracks", out var tracksObj) && tracksObj is Dictionary<string, object> tracks)
        {
            progress?.Report(new("progress_process_tracks", .52));
            var visited = 0;
            foreach (var (trackId, rawTrack) in tracks)
            {
                // Reports on the first entry, every 40th entry and the last; for example, with 100
                // tracks, entry 40 reports .52 + .36 * 40 / 100 = .664.
                ++visited;
                // Use one determinate native pass instead of a side enumeration count.
                if (visited == 1 || visited == tracks.Count || visited % 40 == 0)
                    progress?.Report(new("progress_process_tracks", .52 + .36 * visited / Math.Max(1, tracks.Count)));
                // Legacy iTunes XML represented the Library and podcast containers as tracks.
                if (rawTrack is not Dictionary<string, object> track || HasDistinguishedKind(track)) continue;
                // Falls back to the Tracks dictionary key when the entry has no string Track ID.
                var id = GetString(track, "Track ID") ?? trackId;
                var location = GetString(track, "Location");
                // A track without a Location gets an empty path rather than a failure.
                var path = string.IsNullOrWhiteSpace(location) ? string.Empty : LocationToPath(location!);
                // A missing or unparsable Total Time yields 0, so the duration becomes zero.
                var ms = GetLong(track, "Total Time");
                // The title falls back to the file name without extension, and then to
                // "(untitled)" when there is no path; Sample Rate is narrowed to int.
                byTrackId[id] = new LibraryTrack(
                    id, path,
                    GetString(track, "Name") ?? (path.Length > 0 ? Path.GetFileNameWithoutExtension(path) : "(untitled)"),
                    GetString(track, "Artist"), GetString(track, "Album"), TimeSpan.FromMilliseconds(ms),
                    null, GetString(track, "Album Artist"), GetLong(track, "Bit Rate"),
                    (int)GetLong(track, "Sample Rate"), GetLong(track, "Size"));
            }
        }

        progress?.Report(new("progress_playlists", .9));
        var playlists = new List<LibraryPlaylist>();
        // Playlists keep file order, and order counts only the playlists actually added.
        if (dict.TryGetValue("Playlists", out var playlistsObj) && playlistsObj is List<object> rawPlaylists)
        {
            var order = 0;
            foreach (var item in rawPlaylists)
            {
                // Skips non-dictionary entries, distinguished-kind containers such as the Library
                // itself, and playlists flagged Hidden.
                if (item is not Dictionary<string, object> playlist || HasDistinguishedKind(playlist) || GetBool(playlist, "Hidden")) continue;
                var name = GetString(playlist, "Name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The ID prefers the persistent ID, then "pid_" plus Playlist ID, then "pid_" plus
                // the order; for example, the fourth kept playlist without either ID becomes
                // "pid_3".
                var id = GetString(playlist, "Playlist Persistent ID") ?? $"pid_{GetString(playlist, "Playlist ID") ?? order.ToString(CultureInfo.InvariantCulture)}";
                var parent = GetString(playlist, "Parent Persistent ID");
                var isFolder = GetBool(playlist, "Folder");
                var items = new List<LibraryTrack>();
                if (playlist.TryGetValue("Playlist Items", out var itemsObj) && itemsObj is List<object> refs)
                {
                    foreach (var refObj in refs)
                    {
                        if (refObj is not Dictionary<string, object> entry) continue;
                        var trackId = GetString(entry, "Track ID");
                        // References to tracks that were skipped or never listed are silently
                        // dropped.
                        if (trackId != null && byTrackId.TryGetValue(trackId, out var track)) items.Add(track);
                    }
                }
                // Folders are kept as flat entries with their parent persistent ID; no nesting is
                // built here.
                playlists.Add(new LibraryPlaylist(name, isFolder, items, id, parent, order++));
            }
        }

        progress?.Report(new("progress_playlist_tree", .97));
        progress?.Report(new("progress_finishing", 1));
        // Track order follows the dictionary's enumeration order, not the file's playlist order.
        return new ItunesLibrary(byTrackId.Values.ToList(), playlists);
    }

    /// <summary>iTunes stores Library and Podcasts as playlists plus kind flags.</summary>
    private static bool HasDistinguishedKind(Dictionary<string, object> dict) =>
        dict.Keys.Any(key =>
        {
            // Whitespace is stripped and case ignored, so "Distinguished Kind" and
            // "distinguishedkind" both match.
            var canonical = new string([.. key.Where(c => !char.IsWhiteSpace(c))]);
            return canonical.Equals("DistinguishedKind", StringComparison.OrdinalIgnoreCase) ||
                canonical.Equals("iTunesDistinguishedKind", StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>Decodes iTunes file URLs into local file paths.</summary>
    public static string LocationToPath(string location)
    {
        var path = Uri.UnescapeDataString(location);
        if (path.StartsWith("file://localhost/", StringComparison.OrdinalIgnoreCase)) path = path["file://localhost".Length..];
        else if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) path = path["file://".Length..];
        // "/C:/Music" is a Windows drive path; any other "/..." is a POSIX path and keeps its root.
        if (path.Length > 2 && path[0] == '/' && path[2] == ':' && char.IsLetter(path[1])) path = path[1..];
        // Forward slashes become the current platform's separator.
        return path.Replace('/', Path.DirectorySeparatorChar);
    }

    private static Dictionary<string, object> ParseDict(XElement dict)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        var children = dict.Elements().ToList();
        // Keys and values are paired by sibling position; a trailing unpaired element is ignored,
        // and a repeated key keeps its last value.
        for (var index = 0; index + 1 < children.Count; index += 2)
        {
            var key = children[index].Value;
            result[key] = ParseValue(children[index + 1]);
        }
        return result;
    }

    /// <summary>
    /// Integers, reals, strings, dates and any other element all come back as their text.
    /// </summary>
    private static object ParseValue(XElement element) => element.Name.LocalName switch
    {
        "dict" => ParseDict(element),
        "array" => element.Elements().Select(ParseValue).ToList(),
        "true" => true,
        "false" => false,
        "integer" => element.Value,
        "real" => element.Value,
        _ => element.Value,
    };

    /// <summary>
    /// Returns null both for a missing key and for a non-string value such as a dict, array or
    /// bool.
    /// </summary>
    private static string? GetString(Dictionary<string, object> dict, string key) =>
        dict.TryGetValue(key, out var value) ? value as string : null;

    /// <summary>
    /// Only a parsed true element counts; a missing key or any string value is false.
    /// </summary>
    private static bool GetBool(Dictionary<string, object> dict, string key) =>
        dict.TryGetValue(key, out var value) && value is true;

    /// <summary>
    /// Returns 0 for a missing key, a non-string value, non-numeric text or a value outside the
    /// long range.
    /// </summary>
    private static long GetLong(Dictionary<string, object> dict, string key) =>
        dict.TryGetValue(key, out var value) && long.TryParse(value as string, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var l) ? l : 0L;
}
