/*
 * These are two stages of a local library scan, enumerating and then reading tags.
 */
namespace EventPlayerDesktop.Core.Library
{
    public enum LocalScanPhase
    {
        Enumerating,
        ReadingTags,
    }
}
