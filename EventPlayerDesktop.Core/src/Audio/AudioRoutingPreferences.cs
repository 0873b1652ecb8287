/*
 * Records that tie a slot name to a backend, device and stereo channel pair, collect those routes,
 * and hold a device's sample rate and buffer length.
 */
namespace EventPlayerDesktop.Core.Audio;

public sealed record AudioSlotRoute(
    string Slot,
    string Backend,
    string DeviceId,
    int ChannelOffset = 0,
    int LeftChannel = 0,
    int RightChannel = 0)
{
    /// <summary>
    /// A positive explicit channel wins; otherwise the pair follows the offset, so offset 2 gives
    /// left 3 and right 4.
    /// </summary>
    public int EffectiveLeftChannel => LeftChannel > 0 ? LeftChannel : ChannelOffset + 1;

    public int EffectiveRightChannel => RightChannel > 0 ? RightChannel : ChannelOffset + 2;
}

public sealed record AudioRoutingPreferences(IReadOnlyList<AudioSlotRoute> Routes);

public sealed record AudioDeviceProfile(
    string Backend,
    string DeviceId,
    int SampleRate,
    int BufferMilliseconds);
