/*
 * Keeps the track list apart from the play order, a list of indexes into it, with _position
 * pointing into that order, so shuffle permutes indexes and never moves tracks. Current, PeekNext
 * and CurrentTrackIndex all read through _order[_position], while Next, Previous, First and the
 * Select methods move only the position. Reset and SetMode rebuild the order and put the position
 * back at the start, so callers reselect afterwards.
 */
using EventPlayerDesktop.Core.Models;

namespace EventPlayerDesktop.Core.Playback;

public sealed class AutoPlayQueue
{
  private readonly List<TrackInfo> _tracks = [];
  private readonly List<int> _order = [];
  /// <summary>
  /// -1 means there is no current track.
  /// </summary>
  private int _position = -1;

  public IReadOnlyList<TrackInfo> Tracks => _tracks;
  public AutoPlayMode Mode { get; private set; } = AutoPlayMode.Sequential;
  public TrackInfo? Current => _position < 0 || _position >= _order.Count ? null : _tracks[_order[_position]];
  public int CurrentIndex => _position;
  public int CurrentTrackIndex => _position < 0 || _position >= _order.Count ? -1 : _order[_position];
  public bool HasNext => _position + 1 < _order.Count;
  public TrackInfo? PeekNext => _position + 1 >= _order.Count ? null : _tracks[_order[_position + 1]];
  public TrackInfo? PeekFirst => _order.Count == 0 ? null : _tracks[_order[0]];

  public void Reset(IEnumerable<TrackInfo> tracks, AutoPlayMode mode = AutoPlayMode.Sequential)
  {
    _tracks.Clear();
    _tracks.AddRange(tracks);
    Mode = mode;
    RebuildOrder();
  }

  public void Append(IEnumerable<TrackInfo> tracks)
  {
    var wasEmpty = _order.Count == 0;
    foreach (var t in tracks)
    {
      _tracks.Add(t);
      // Appended tracks go to the end of the order, unshuffled even in Shuffle mode.
      _order.Add(_tracks.Count - 1);
    }

    // If the order was empty, the first appended track becomes current.
    if (wasEmpty && _order.Count > 0)
      _position = 0;
  }

  public void ReplaceKeepCurrent(IEnumerable<TrackInfo> tracks)
  {
    var current = Current;
    var list = new List<TrackInfo>();
    if (current is not null)
      list.Add(current);
    list.AddRange(tracks);
    Reset(list, Mode);
    if (current is not null)
      Select(current);
  }

  public void UpdateTrackAt(int index, TrackInfo track)
  {
    if (index >= 0 && index < _tracks.Count)
      _tracks[index] = track;
  }

  public void SetMode(AutoPlayMode mode)
  {
    if (mode == Mode) return;
    var current = Current;
    Mode = mode;
    RebuildOrder();
    if (current is not null)
    {
      // IndexOf finds the first equal entry, so with duplicates the position can land on an
      // earlier copy.
      var trackIndex = _tracks.IndexOf(current);
      var posInOrder = _order.IndexOf(trackIndex);
      _position = posInOrder >= 0 ? posInOrder : -1;
    }
  }

  public bool Select(TrackInfo track)
  {
    var trackIndex = _tracks.IndexOf(track);
    if (trackIndex < 0)
      return false;
    var pos = _order.IndexOf(trackIndex);
    if (pos < 0)
      return false;
    _position = pos;
    return true;
  }

  public bool SelectIndex(int trackIndex)
  {
    if (trackIndex < 0 || trackIndex >= _tracks.Count)
      return false;
    var pos = _order.IndexOf(trackIndex);
    if (pos < 0)
      return false;
    _position = pos;
    return true;
  }

  public TrackInfo? Next()
  {
    if (_order.Count == 0) return null;
    if (_position + 1 >= _order.Count)
      return null;
    _position++;
    return Current;
  }

  public TrackInfo? Previous()
  {
    if (_order.Count == 0) return null;
    if (_position <= 0) return null;
    _position--;
    return Current;
  }

  public TrackInfo? First()
  {
    if (_order.Count == 0) return null;
    _position = 0;
    return Current;
  }

  public void Clear()
  {
    _tracks.Clear();
    _order.Clear();
    _position = -1;
  }

  private void RebuildOrder()
  {
    _order.Clear();
    for (var i = 0; i < _tracks.Count; i++) _order.Add(i);
    if (Mode == AutoPlayMode.Shuffle)
    {
      var rnd = new Random();
      for (var i = _order.Count - 1; i > 0; i--)
      {
        // Swaps each slot with a random slot from 0 to i, a Fisher–Yates shuffle, using a new
        // Random for each rebuild.
        var j = rnd.Next(i + 1);
        (_order[i], _order[j]) = (_order[j], _order[i]);
      }
    }

    // Every rebuild puts the position on the first entry of the order.
    _position = _order.Count > 0 ? 0 : -1;
  }
}
