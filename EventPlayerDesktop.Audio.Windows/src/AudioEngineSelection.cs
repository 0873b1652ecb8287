using EventPlayerDesktop.Core.Audio;

namespace EventPlayerDesktop.Audio.Windows;

/// <summary>
/// The result of resolving a saved audio configuration.
/// </summary>
/// <param name="Engine">The engine to open.</param>
/// <param name="AsioDrivers">Locally installed ASIO drivers for the settings UI.</param>
/// <param name="Note">Notes from opening the requested backend.</param>
/// <param name="RequestedConfigurationApplied">Whether the requested backend and exact device opened directly.</param>
public sealed record AudioEngineSelection(
    IAudioEngine Engine,
    IReadOnlyList<string> AsioDrivers,
    string Note,
    bool RequestedConfigurationApplied = true);
