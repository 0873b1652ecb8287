/*
 * Defines how auto-play orders tracks, sequentially or shuffled, and the states it reports.
 */
namespace EventPlayerDesktop.Core.Playback
{
    public enum AutoPlayMode
    {
        Sequential,
        Shuffle,
    }

    public enum AutoPlayState
    {
        Stopped,
        Playing,
        Paused,
        Crossfading,
        Ended,
    }
}
