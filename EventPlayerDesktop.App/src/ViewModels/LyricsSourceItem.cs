/*
 * Describes one lyrics search result for a selectable list, with an observable selection flag. It
 * substitutes an unknown-track or unknown-singer placeholder when the title or artist is blank.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EventPlayerDesktop.App.ViewModels;

public partial class LyricsSourceItem : ObservableObject
{
  [ObservableProperty]
  private bool isSelected;

  public LyricsSourceItem(int index, string title, string? artist, string source, bool hasSynced)
  {
    Index = index;
    Title = string.IsNullOrWhiteSpace(title) ? "未知曲目" : title;
    Artist = artist;
    Source = source;
    HasSynced = hasSynced;
  }

  public int Index { get; }

  public string Title { get; }

  public string? Artist { get; }

  public string Source { get; }

  public bool HasSynced { get; }

  /// <summary>
  /// Joins the artist and source with middle dots and appends a synced-lyrics tag when HasSynced is
  /// true. For example, a null artist, source "A" and synced lyrics give "未知歌手 · A · 同步歌词".
  /// </summary>
  public string Subtitle =>
    (string.IsNullOrWhiteSpace(Artist) ? "未知歌手" : Artist) +
    " · " +
    Source +
    (HasSynced ? " · 同步歌词" : "");
}
