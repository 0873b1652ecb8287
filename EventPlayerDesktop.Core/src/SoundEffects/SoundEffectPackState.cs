/*
 * Each nested sealed record carries only its own stage's data, so consumers can switch on the
 * runtime type to show progress, a pending choice or final counts.
 */
namespace EventPlayerDesktop.Core.SoundEffects;

/// <summary>
/// State machine for one download/extract attempt.
/// </summary>
public abstract record SoundEffectPackState
{
    public sealed record Idle : SoundEffectPackState;
    public sealed record Downloading(long DownloadedBytes, long TotalBytes, bool Resumed) : SoundEffectPackState;
    public sealed record Verifying : SoundEffectPackState;
    public sealed record NeedChoice(int ExistingCount) : SoundEffectPackState;
    public sealed record Extracting(int Done, int Total) : SoundEffectPackState;
    public sealed record Completed(int Files, int Skipped) : SoundEffectPackState;
    /// <summary>
    /// Only a message string is kept, so no exception object travels with this state.
    /// </summary>
    public sealed record Failed(string Message) : SoundEffectPackState;
}
