/*
 * Picks, builds and starts one audio output engine from the user's preferences and returns it
 * together with the detected ASIO driver names, a message and a flag. With an "ASIO" backend, or
 * no backend set, it tries each candidate driver at each candidate sample rate and returns the
 * first engine that starts. A non-ASIO backend with multi-device routes tries the routed engine
 * instead. If that fails or does not apply, an explicit MME or WASAPI choice gets exactly that
 * engine, or a started NullAudioEngine if it fails. Anything else ends in default WASAPI shared
 * mode, with NullAudioEngine as the last resort. Failed attempts collect in `errors`, and that
 * list feeds the final fallback message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EventPlayerDesktop.Core.Audio;
using NAudio.CoreAudioApi;

namespace EventPlayerDesktop.Audio.Windows;

public static class AudioEngineFactory
{
    public static AudioEngineSelection Create(AudioPreferences? preferences, AudioDeckSet decks)
    {
        var asioDriverNames = GetAsioDriverNames();
        var errors = new List<string>();
        var backend = preferences?.Backend ?? "ASIO";
        // The requested rate goes first in CandidateRates and also decides whether an ASIO result
        // counts as an exact match.
        var requestedRate = preferences?.SampleRate ?? 48000;
        var bufferMs = preferences?.BufferMilliseconds ?? 100;

        if (string.Equals(backend, "ASIO", StringComparison.OrdinalIgnoreCase))
        {
            // When the user pinned a specific driver, only that one is tried (the engine still walks
            // the sample-rate fallback list).
            var candidates = OrderDrivers(asioDriverNames, preferences?.AsioDriver).ToList();
            if (!string.IsNullOrWhiteSpace(preferences?.AsioDriver))
            {
                // If the pinned name is not installed the list becomes empty, so no ASIO engine is
                // built and control drops to the default WASAPI fallback below.
                candidates = candidates.Where(d => string.Equals(d, preferences!.AsioDriver, StringComparison.OrdinalIgnoreCase)).ToList();
                if (candidates.Count == 0)
                    errors.Add($"ASIO driver '{preferences!.AsioDriver}' is not installed.");
            }

            foreach (var driver in candidates)
            {
                foreach (var rate in CandidateRates(requestedRate))
                {
                    try
                    {
                        var engine = new AsioMultichannelEngine(driver, rate, preferences?.Routes, decks);
                        // A failed Start disposes the half-built engine before rethrowing, so its
                        // driver is released before the next driver/rate pair is opened.
                        try { engine.Start(); } catch { engine.Dispose(); throw; }
                        // For example, requesting 44100 on a driver that only opens at 48000
                        // returns 48000 with this message and a false flag.
                        var message = rate == requestedRate ? null : $"Driver '{driver}' does not support {requestedRate} Hz; using {rate} Hz.";
                        return new AudioEngineSelection(engine, asioDriverNames, message, rate == requestedRate);
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"{driver} @ {rate} Hz: {ex.Message}");
                    }
                }
            }
        }
        else if (preferences?.Routes is { Count: > 0 } routes && !IsSingleStereoRoute(preferences) && !string.Equals(backend, "WASAPI_EXCLUSIVE", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var engine = new RoutedAudioEngine(preferences, decks);
                try { engine.Start(); } catch { engine.Dispose(); throw; }
                // The flag is true only when the routed engine has output and no bus reported an
                // error.
                return new AudioEngineSelection(engine, asioDriverNames, "Routed multi-device audio.", engine.HasOutput && engine.BusErrors.Count == 0);
            }
            catch (Exception ex)
            {
                errors.Add("routed: " + ex.Message);
            }
        }

        if (string.Equals(backend, "MME", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var route = FirstRouteDevice(preferences) ?? preferences?.MmeDevice;
                // A route or MME device id that is not an integer becomes -1, which MmeAudioEngine
                // names as the system default device.
                var engine = new MmeAudioEngine(decks, int.TryParse(route, out var index) ? index : -1, requestedRate, bufferMs);
                try { engine.Start(); } catch { engine.Dispose(); throw; }
                return new AudioEngineSelection(engine, asioDriverNames, "MME selected in Settings.", true);
            }
            catch (Exception ex)
            {
                // An explicit MME choice never silently moves to another real backend on failure.
                // It returns a started silent engine and the error text.
                var nullEngine = new NullAudioEngine();
                nullEngine.Start();
                return new AudioEngineSelection(nullEngine, asioDriverNames, "MME unavailable: " + ex.Message, false);
            }
        }

        if (backend.StartsWith("WASAPI", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var exclusive = backend.Equals("WASAPI_EXCLUSIVE", StringComparison.OrdinalIgnoreCase);
                // Exclusive mode prefers the dedicated WASAPI device id over the first route's
                // device. Shared mode uses the opposite order.
                var id = exclusive ? preferences?.WasapiDeviceId ?? FirstRouteDevice(preferences) : FirstRouteDevice(preferences) ?? preferences?.WasapiDeviceId;
                var engine = new WasapiAudioEngine(decks, id, exclusive, requestedRate, bufferMs);
                try { engine.Start(); } catch { engine.Dispose(); throw; }
                return new AudioEngineSelection(engine, asioDriverNames, exclusive ? "WASAPI Exclusive selected in Settings." : "WASAPI Shared selected in Settings.", true);
            }
            catch (Exception ex)
            {
                var nullEngine = new NullAudioEngine();
                nullEngine.Start();
                return new AudioEngineSelection(nullEngine, asioDriverNames, "WASAPI unavailable: " + ex.Message, false);
            }
        }

        try
        {
            var wasapi = new WasapiAudioEngine(decks, null, false, requestedRate, bufferMs);
            try { wasapi.Start(); } catch { wasapi.Dispose(); throw; }
            // `errors` holds every failed attempt so far, including a routed attempt, joined with
            // " | ".
            var reason = asioDriverNames.Count == 0
                ? "No ASIO driver detected; using WASAPI."
                : "ASIO detected but unavailable; using WASAPI. " + string.Join(" | ", errors);

            return new AudioEngineSelection(wasapi, asioDriverNames, reason, false);
        }
        catch (Exception ex)
        {
            var nullEngine = new NullAudioEngine();
            nullEngine.Start();
            return new AudioEngineSelection(nullEngine, asioDriverNames, $"No usable audio backend (ASIO: {string.Join(" | ", errors)}; WASAPI: {ex.Message}).", false);
        }
    }

    /// <summary>
    /// Example: two routes both on channels 1/2 with backends "wasapi" and "WASAPI" on the same
    /// device give one distinct pair, so the result is true.
    /// </summary>
    private static bool IsSingleStereoRoute(AudioPreferences preferences) =>
        preferences.Routes is { Count: > 0 } routes
        && routes.All(r => r.EffectiveLeftChannel == 1 && r.EffectiveRightChannel == 2)
        && routes.Select(r => (r.Backend.ToUpperInvariant(), r.DeviceId ?? string.Empty)).Distinct().Count() == 1;

    private static string? FirstRouteDevice(AudioPreferences? preferences) =>
        preferences?.Routes is { Count: > 0 } routes ? routes[0].DeviceId : null;

    public static IReadOnlyList<string> GetAsioDriverNames()
    {
        // Any failure while listing drivers counts as "no drivers", which selects the "No ASIO
        // driver detected" message later.
        try { return NAudio.Wave.AsioOut.GetDriverNames() ?? Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Example: requesting 44100 yields 44100, 48000, 96000, 88200, 192000, 176400. Requesting
    /// 22050 yields 22050 followed by all six listed rates.
    /// </summary>
    private static IEnumerable<int> CandidateRates(int requested)
    {
        yield return requested;
        foreach (var rate in new[] { 48000, 44100, 96000, 88200, 192000, 176400 })
            if (rate != requested) yield return rate;
    }

    // Preferred driver first, then drivers associated with the current Windows default output, then by name.
    private static IEnumerable<string> OrderDrivers(IReadOnlyList<string> drivers, string? preferred)
    {
        // With zero or one driver there is nothing to order, so the default-device lookup is
        // skipped.
        if (drivers.Count <= 1) return drivers;
        var defaultName = GetDefaultOutputName();
        // The boolean keys sort descending so `true` comes first, and the name sort breaks any
        // remaining ties.
        return drivers
            .OrderByDescending(d => string.Equals(d, preferred, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(d => Matches(d, defaultName))
            .ThenBy(d => d, StringComparer.OrdinalIgnoreCase);
    }

    // Case-insensitive substring match in either direction.
    private static bool Matches(string driver, string? device)
    {
        // A missing default device name favours no driver.
        if (string.IsNullOrWhiteSpace(device)) return false;
        return driver.Contains(device, StringComparison.OrdinalIgnoreCase)
            || device.Contains(driver, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Default render endpoint's friendly name, or null when it cannot be read.</summary>
    private static string? GetDefaultOutputName()
    {
        // Any enumeration failure, such as no render endpoint, returns null instead of throwing.
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.FriendlyName;
        }
        catch { return null; }
    }
}
