/*
 * Immutable lyric line holding a timestamp and text, plus an observable flag that marks it as the
 * current line.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace EventPlayerDesktop.App.ViewModels;

public partial class LyricLineViewModel : ObservableObject
{
  [ObservableProperty]
  private bool isCurrent;

  public LyricLineViewModel(TimeSpan time, string text)
  {
    Time = time;
    Text = text;
  }

  public TimeSpan Time { get; }

  public string Text { get; }

  /// <summary>
  /// A zero time shows as blank. Hours are dropped, so 83 seconds shows "01:23" and 1:02:03 shows
  /// "02:03".
  /// </summary>
  public string TimeText => Time == TimeSpan.Zero ? "" : Time.ToString(@"mm\:ss");
}
