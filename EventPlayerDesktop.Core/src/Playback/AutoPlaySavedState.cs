/*
 * Records that hold an auto-play session: track paths with start and end seconds, crossfade
 * length, loop and shuffle.
 */
namespace EventPlayerDesktop.Core.Playback;

public sealed record AutoPlaySavedTrack(string Path, double StartSeconds, double EndSeconds);

public sealed record AutoPlaySavedState(
  List<AutoPlaySavedTrack> Tracks,
  double CrossfadeSeconds,
  bool LoopList,
  bool Shuffle);
