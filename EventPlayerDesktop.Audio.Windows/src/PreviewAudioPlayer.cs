/*
 * Plays a single preview deck on its own WASAPI shared-mode output, apart from the main engine's
 * mix. The output is opened and started in the constructor, so Load and TogglePlayPause only
 * change deck state, and the deck's output is what the device hears. Stop also forgets the loaded
 * path. Dispose shuts the device down before disposing the deck.
 */
using System;
using EventPlayerDesktop.Core.Audio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EventPlayerDesktop.Audio.Windows;

/// <summary>Preview player with its own deck on a separate WASAPI shared output; it is not part of
/// the engine's mix.</summary>
public sealed class PreviewAudioPlayer : IDisposable
{
    private readonly WasapiOut _output;
    /// <summary>
    /// The deck runs at the shared deck sample rate and uses id 99.
    /// </summary>
    private readonly WasapiDeck _deck = new(99, AudioDeckSet.DeckSampleRate);
    private bool _disposed;

    public PreviewAudioPlayer(string? deviceId = null)
    {
        _output = CreateOutput(deviceId);
        _output.Init(new SampleToWaveProvider(_deck.Output));
        _output.Play();
    }

    private static WasapiOut CreateOutput(string? deviceId)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var requested = enumerator.GetDevice(deviceId);
                // The request uses shared mode with event-driven sync and 100 ms latency.
                if (requested is not null) return new WasapiOut(requested, AudioClientShareMode.Shared, true, 100);
            }
            catch { }
        }
        // A blank id, an unknown id or any lookup failure falls back to the default render
        // endpoint.
        return new WasapiOut(AudioClientShareMode.Shared, true, 100);
    }

    public IDeck Deck => _deck;
    public string? LoadedPath { get; private set; }
    public bool IsPlaying => _deck.State == DeckPlaybackState.Playing;
    public TimeSpan Position => _deck.Position;
    public TimeSpan Duration => _deck.Duration;

    public void Load(string path)
    {
        _deck.Load(path);
        LoadedPath = path;
    }

    public void TogglePlayPause()
    {
        if (IsPlaying) _deck.Pause(); else _deck.Play();
    }

    public void Stop() { _deck.Stop(); LoadedPath = null; }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _output.Stop();
        // The output is stopped and disposed first, so it no longer pulls from the deck by the
        // time the deck is disposed.
        _output.Dispose();
        _deck.Dispose();
    }
}
