namespace EventPlayerDesktop.Audio.Windows;
/// <summary>
/// Known output choices for Settings. Sample rates and buffer sizes are supplied by the driver/device. The streaming rate remains 48 kHz.
/// </summary>
public sealed record AudioOutputChoice(string DisplayName, string Backend, string Id, int OutputChannels = 0, IReadOnlyList<int>? SupportedSampleRates = null)
{
    /// <summary>
    /// Names of the driver's output channels, when known, for picking output pairs.
    /// </summary>
    public IReadOnlyList<string>? OutputChannelNames { get; init; }
    public int BufferMinSamples { get; init; }
    public int BufferPreferredSamples { get; init; }
    public int BufferMaxSamples { get; init; }
    public int OutputLatencySamples { get; init; }
    public int InputLatencySamples { get; init; }
    /// <summary>
    /// False marks a choice that can be listed but not currently opened.
    /// </summary>
    public bool IsAvailable { get; init; } = true;
    public override string ToString() => DisplayName;
}
