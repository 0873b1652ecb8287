/*
 * Feature keys the app can gate; values number from zero in declaration order, so inserting or
 * reordering members shifts every later number.
 */
namespace EventPlayerDesktop.App.Services;

public enum AppFeature
{
    /// <summary>
    /// TwoTrackPlayback is value 0, the default for any unset AppFeature.
    /// </summary>
    TwoTrackPlayback,
    Waveform,
    TrackDetail,
    FileBrowser,
    Playlist,
    Settings,
    Lyrics,
    Tone,
    Balance,
    ExclusiveAudio,
    ItunesImport,
    RemoteFileSync,
    FourTrack,
    TwoTrackTwoPads,
    PadPlayer,
    AutoPlay,
    ABLoop,
    CustomCrossfade,
    AudioDeviceRouting,
    // The surfaces that may sit behind an account.
    Sampler, EmergencySamples, SamplesAdmin,
    AllEvents, GlobalRules, Notifications, Groups, Accounts, Devices, Roles,
    EchoFx, AlfybeatFx, FrozenFx, ShardersFx, SiroccoFx,
}
