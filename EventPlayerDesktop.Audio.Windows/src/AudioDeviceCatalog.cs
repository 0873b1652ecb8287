using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.Asio;

namespace EventPlayerDesktop.Audio.Windows;

/// <summary>
/// Enumerates the live-machine output choices the user can pick from. Every
/// call re-reads this machine; nothing is hard-coded or cached.
/// </summary>
public static class AudioDeviceCatalog
{
    /// <summary>
    /// Common sample rates tried by <see cref="AsioDriverCapabilities.TryRead"/>:
    /// every candidate is offered only if the driver explicitly accepts it via
    /// <c>AsioDevice.IsSampleRateSupported</c>. The capability record also
    /// always includes the device's current sample rate.
    /// </summary>
    private static readonly int[] CommonSampleRates = [44100, 48000, 88200, 96000, 176400, 192000];

    /// <summary>
    /// Returns every available output choice across every backend. ASIO choices
    /// come from locally installed drivers; WASAPI choices include both shared
    /// mix and exclusive render endpoints; MME choices include every Windows
    /// output device by its live enumeration ordinal, labeled through
    /// <see cref="ResolveMmeName"/>.
    /// </summary>
    public static IReadOnlyList<AudioOutputChoice> GetChoices()
    {
        var choices = new List<AudioOutputChoice>();

        foreach (var driver in AudioEngineFactory.GetAsioDriverNames())
        {
            var capabilities = AsioDriverCapabilities.TryRead(driver);
            // Playback needs a stereo pair at least, so a driver that opens with fewer than two
            // outputs is still listed but marked unavailable.
            var openable = capabilities is not null && capabilities.OutputChannels >= 2;
            choices.Add(new AudioOutputChoice(
                $"ASIO · {driver}",
                "ASIO",
                driver,
                capabilities?.OutputChannels ?? 0,
                capabilities?.SupportedSampleRates)
            {
                OutputChannelNames = capabilities?.OutputChannelNames,
                BufferMinSamples = capabilities?.BufferMinSamples ?? 0,
                BufferPreferredSamples = capabilities?.BufferPreferredSamples ?? 0,
                BufferMaxSamples = capabilities?.BufferMaxSamples ?? 0,
                OutputLatencySamples = capabilities?.OutputLatencySamples ?? 0,
                InputLatencySamples = capabilities?.InputLatencySamples ?? 0,
                IsAvailable = openable,
            });
        }

        // Active render endpoints, re-enumerated from this machine right now.
        var wasapiFriendlyNames = new List<string>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                // Each endpoint is disposed after its choices are built; only strings and numbers
                // are kept from it.
                using (device)
                {
                    wasapiFriendlyNames.Add(device.FriendlyName);
                    var mixChannels = 0;
                    int[]? mixSampleRates = null;
                    // Creating an audio client can fail per endpoint, for example if it is in use;
                    // the failure is confined to that endpoint so the rest are still listed.
                    try
                    {
                        using var probe = device.CreateAudioClient();
                        var mixFormat = probe.MixFormat;
                        mixChannels = mixFormat.Channels;
                        // Shared mode runs only at the engine mix rate, so that single rate is the
                        // whole supported list.
                        mixSampleRates = [mixFormat.SampleRate];
                    }
                    catch
                    {
                        // Endpoint may be unusable; keep the choices with
                        // unknown channel capacity and no mix rate.
                    }
                    // Both the shared and exclusive choices carry the endpoint ID, so they differ
                    // only by backend key.
                    choices.Add(new AudioOutputChoice(
                        $"WASAPI Shared · {device.FriendlyName}",
                        "WASAPI_SHARED",
                        device.ID,
                        mixChannels,
                        mixSampleRates));
                    // WASAPI exclusive on the same physical device. OutputChannels
                    // advertises the shared mix count.
                    choices.Add(new AudioOutputChoice(
                        $"WASAPI Exclusive · {device.FriendlyName}",
                        "WASAPI_EXCLUSIVE",
                        device.ID,
                        mixChannels,
                        null));
                }
            }
        }
        catch
        {
            // WASAPI enumeration unavailable: MME is the fallback access path.
        }

        // MME wave-out devices identified by enumeration ordinal, labeled with
        // live names when they can be correlated. The ordinal is what makes
        // repeat product names distinguishable. MME is always offered, even
        // when the device's name also appears as a WASAPI endpoint.
        try
        {
            // The device index is the identifier, so it refers to enumeration order at this moment
            // and can point to a different device after devices are added or removed.
            for (var n = 0; n < WaveOut.DeviceCount; n++)
            {
                var caps = WaveOut.GetCapabilities(n);
                choices.Add(new AudioOutputChoice(
                    $"MME · {ResolveMmeName(caps.ProductName, wasapiFriendlyNames)}",
                    "MME",
                    n.ToString(),
                    caps.Channels,
                    null));
            }
        }
        catch
        {
            // WaveOut enumeration unavailable; WASAPI and ASIO choices stand.
        }

        return choices;
    }

    /// <summary>
    /// Whether this ASIO driver can currently be opened with at least two
    /// output channels.
    /// </summary>
    public static bool IsAsioDriverUsable(string driverName)
    {
        var capabilities = AsioDriverCapabilities.TryRead(driverName);
        // Uses the same two-channel rule as the listing, so this check and a choice's IsAvailable
        // agree.
        return capabilities is not null && capabilities.OutputChannels >= 2;
    }

    /// <summary>
    /// Resolves an MME product name, which Windows may cut short, to the single
    /// WASAPI endpoint name it prefixes. Without a unique match, a name that
    /// reaches the MME length limit is marked as shortened.
    /// </summary>
    private static string ResolveMmeName(string productName, IReadOnlyList<string> endpointNames)
    {
        var trimmed = productName.TrimEnd();
        // A blank product name has nothing to match, and an empty prefix would match every
        // endpoint.
        if (trimmed.Length == 0)
        {
            return trimmed;
        }

        // A trailing "(" is left when Windows cuts a name like "Speakers (Device)" just after the
        // parenthesis; dropping it lets the prefix match the endpoint name that continues from
        // there.
        var probe = trimmed.EndsWith('(') ? trimmed[..^1].TrimEnd() : trimmed;
        // Only strictly longer names count as matches, and duplicates are merged, so two endpoints
        // sharing one friendly name still resolve as a single match.
        var matches = endpointNames
            .Where(endpoint => endpoint.Length > probe.Length && endpoint.StartsWith(probe, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (matches.Count == 1)
        {
            return matches[0];
        }

        // MME product names hold at most 31 characters, so a name of 31 or more may have been cut
        // short; shorter names are returned unchanged.
        if (trimmed.Length < 31)
        {
            return trimmed;
        }

        // No single endpoint matched, so the ellipsis marks the name as possibly shortened rather
        // than guessing which endpoint it belongs to.
        return trimmed + "…";
    }

    /// <summary>
    /// One ASIO driver's output topology and buffer/latency bounds, read by
    /// briefly opening the driver.
    /// </summary>
    /// <param name="OutputChannels">Driver-reported output channel count.</param>
    /// <param name="InputChannels">Driver-reported input channel count (0 for output-only).</param>
    /// <param name="CurrentSampleRate">Driver's current sample rate in Hz.</param>
    /// <param name="SupportedSampleRates">Common rates the driver accepts, plus its current rate.</param>
    /// <param name="OutputChannelNames">
    /// Non-empty output channel labels in device channel order.
    /// </param>
    /// <param name="BufferMinSamples">Driver-advertised minimum buffer depth, in samples.</param>
    /// <param name="BufferPreferredSamples">Driver-advertised preferred buffer depth, in samples.</param>
    /// <param name="BufferMaxSamples">Driver-advertised maximum buffer depth, in samples.</param>
    /// <param name="OutputLatencySamples">Driver-advertised output latency, in samples.</param>
    /// <param name="InputLatencySamples">Driver-advertised input latency, in samples.</param>
    public sealed record AsioDriverCapabilities(
        int OutputChannels,
        int InputChannels,
        int CurrentSampleRate,
        IReadOnlyList<int> SupportedSampleRates,
        IReadOnlyList<string> OutputChannelNames,
        int BufferMinSamples,
        int BufferPreferredSamples,
        int BufferMaxSamples,
        int OutputLatencySamples,
        int InputLatencySamples)
    {
        /// <summary>
        /// Opens the named driver and reads its capabilities. Null when the name
        /// is blank or the driver cannot be opened.
        /// </summary>
        public static AsioDriverCapabilities? TryRead(string driverName)
        {
            if (string.IsNullOrWhiteSpace(driverName))
                return null;

            try
            {
                using var device = AsioDevice.Open(driverName);
                var capability = device.Capabilities;
                var outputChannels = capability.NbOutputChannels;
                var inputChannels = capability.NbInputChannels;
                var currentSampleRate = (int)Math.Round(capability.SampleRate);

                var rates = CommonSampleRates
                    .Where(device.IsSampleRateSupported)
                    .ToList();
                // The current rate is placed first even when the driver does not report it among
                // the common rates, so the list is never empty while the driver reports a positive
                // rate.
                if (currentSampleRate > 0 && !rates.Contains(currentSampleRate))
                    rates.Insert(0, currentSampleRate);

                // Labels are sorted by channel index so they follow device channel order; blank
                // labels are dropped, so the list can be shorter than OutputChannels and is not
                // indexable by channel.
                var labels = (capability.OutputChannelInfos ??
                              Array.Empty<AsioChannelInfo>())
                    .OrderBy(info => info.channel)
                    .Select(info => (info.name ?? string.Empty).Trim())
                    .Where(name => name.Length > 0)
                    .ToList();

                // Channel counts are clamped at zero so a negative driver value cannot make a
                // choice look openable or break count arithmetic.
                return new AsioDriverCapabilities(
                    Math.Max(0, outputChannels),
                    Math.Max(0, inputChannels),
                    currentSampleRate,
                    rates,
                    labels,
                    capability.BufferMinSize, capability.BufferPreferredSize,
                    capability.BufferMaxSize, capability.OutputLatency, capability.InputLatency);
            }
            catch
            {
                return null;
            }
        }
    }
}
