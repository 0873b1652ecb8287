/*
 * Parses time-tagged lyric lines into a time-ordered list and marks the line that matches a
 * playback position. LoadLrc clears the old lines, reads the file through ParseLrc, stores the
 * file's offset in _offset and resets the current line. Refresh or UpdatePosition then use that
 * shared offset to pick the current line from Lines. Until a file is loaded, Lines is empty and
 * the index stays at -1.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace EventPlayerDesktop.App.ViewModels;

/// <summary>
/// Time-synced lyrics from an .lrc file (picked, or EP_LYRICS_FILE). The main window feeds it the
/// position, title and cover of the deck being heard; the line whose time has come is current.
/// </summary>
public partial class LyricsViewModel : ObservableObject
{
    /// <summary>
    /// Group 1 holds the minutes and group 2 the seconds, with an optional fraction after '.' or
    /// ':'. For example, [01:02.50] gives 1 minute plus 2.5 seconds, which is 62.5 s.
    /// </summary>
    private static readonly Regex TimeTag = new(@"\[(\d{1,3}):(\d{1,2}(?:[.:]\d{1,3})?)\]", RegexOptions.Compiled);
    /// <summary>
    /// The offset tag is recognised only at the start of a trimmed line, and its value is in signed
    /// milliseconds.
    /// </summary>
    private static readonly Regex OffsetTag = new(@"^\[offset:\s*([+-]?\d+)\s*\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private readonly Func<Task<string?>> _pickLyricsFile;
    private TimeSpan _offset;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string artist = string.Empty;

    [ObservableProperty]
    private Bitmap? cover;

    [ObservableProperty]
    private string? fileName;

    [ObservableProperty]
    private LyricLineViewModel? currentLine;

    [ObservableProperty]
    private int currentIndex = -1;

    public LyricsViewModel(Func<Task<string?>> pickLyricsFile) => _pickLyricsFile = pickLyricsFile;

    public ObservableCollection<LyricLineViewModel> Lines { get; } = [];

    public bool HasLyrics => Lines.Count > 0;

    [RelayCommand]
    private async Task PickLyricsFile()
    {
        if (await _pickLyricsFile() is { Length: > 0 } path)
            LoadLrc(path);
    }

    /// <summary>Reads an .lrc file; unreadable files leave the lyrics empty.</summary>
    public void LoadLrc(string path)
    {
        Lines.Clear();
        _offset = TimeSpan.Zero;
        try
        {
            // ParseLrc builds its whole list before anything is added here, so a read failure
            // leaves Lines empty.
            foreach (var line in ParseLrc(File.ReadAllLines(path), out _offset))
                Lines.Add(line);
            FileName = Path.GetFileName(path);
        }
        catch (IOException)
        {
            FileName = null;
        }
        // Resetting to -1 lets the next UpdatePosition choose a line again for the new list.
        CurrentIndex = -1;
        CurrentLine = null;
        OnPropertyChanged(nameof(HasLyrics));
    }

    /// <summary>Timed lines in time order; a line with several time tags appears once per tag.</summary>
    public static List<LyricLineViewModel> ParseLrc(IEnumerable<string> lines, out TimeSpan offset)
    {
        offset = TimeSpan.Zero;
        var result = new List<LyricLineViewModel>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (OffsetTag.Match(line) is { Success: true } offsetMatch)
            {
                offset = TimeSpan.FromMilliseconds(int.Parse(offsetMatch.Groups[1].Value, CultureInfo.InvariantCulture));
                continue;
            }
            var tags = TimeTag.Matches(line);
            if (tags.Count == 0)
                continue;
            // Text follows the last tag, so "[00:10][00:20]Hi" yields "Hi" at both 10 s and 20 s.
            var text = line[(tags[^1].Index + tags[^1].Length)..].Trim();
            foreach (Match tag in tags)
            {
                var seconds = double.Parse(tag.Groups[2].Value.Replace(':', '.'), CultureInfo.InvariantCulture);
                result.Add(new LyricLineViewModel(TimeSpan.FromMinutes(int.Parse(tag.Groups[1].Value, CultureInfo.InvariantCulture)) + TimeSpan.FromSeconds(seconds), text));
            }
        }
        return result.OrderBy(l => l.Time).ToList();
    }

    /// <summary>Takes the playing deck's position and track, and moves the current line.</summary>
    public void Refresh(double positionSeconds, string title, string artist, Bitmap? cover)
    {
        Title = title;
        Artist = artist;
        Cover = cover;
        UpdatePosition(positionSeconds);
    }

    public void UpdatePosition(double positionSeconds)
    {
        // A positive LRC offset shows lines earlier.
        var position = TimeSpan.FromSeconds(positionSeconds) + _offset;
        var index = -1;
        // The scan relies on Lines being sorted and stops at the first line later than the
        // position. For example, with lines at 0, 5 and 10 s, a position of 7 s gives index 1.
        for (var i = 0; i < Lines.Count && Lines[i].Time <= position; i++)
            index = i;
        // When the index is unchanged, nothing happens, so the IsCurrent flags are not rewritten
        // on every position update.
        if (index == CurrentIndex)
            return;
        if (CurrentLine is not null)
            CurrentLine.IsCurrent = false;
        CurrentIndex = index;
        CurrentLine = index >= 0 ? Lines[index] : null;
        if (CurrentLine is not null)
            CurrentLine.IsCurrent = true;
    }
}
