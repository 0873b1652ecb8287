using System;
using EventPlayerDesktop.Core.Audio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EventPlayerDesktop.Audio.Windows;

/// <summary>
/// The Windows audio engine: the decks and pad decks mixed through WasapiOut in shared mode or in exclusive
/// mode, on the default render device or a chosen one.
/// </summary>
public sealed class WasapiAudioEngine : MixerAudioEngineBase
{
    private readonly MMDeviceEnumerator _enumerator;
    private readonly MMDevice _device;
    private readonly WasapiOut _output;

    public WasapiAudioEngine(AudioDeckSet deckSet, string? deviceId = null, bool exclusive = false, int sampleRate = 48000,
        int bufferMilliseconds = 100)
        : base(exclusive ? "NAudio / WASAPI (exclusive)" : "NAudio / WASAPI (shared)", "", sampleRate, deckSet)
    {
        _enumerator = new MMDeviceEnumerator();
        // A null or blank id selects the current default multimedia render endpoint, resolved once
        // here.
        _device = string.IsNullOrWhiteSpace(deviceId)
            ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : _enumerator.GetDevice(deviceId);
        OutputDeviceName = _device.FriendlyName;
        _output = new WasapiOut(_device,
            exclusive ? AudioClientShareMode.Exclusive : AudioClientShareMode.Shared,
            true, Math.Clamp(bufferMilliseconds, 20, 1000));
        // Output is pulled from the end of the chain, so master volume and spectrum are in the
        // device's signal path.
        AttachOutput(_output, new SampleToWaveProvider(MasterSpectrum));
    }

    public override void Dispose()
    {
        // The base is disposed first so playback stops before the device it renders to is
        // released.
        base.Dispose();
        _device.Dispose();
        _enumerator.Dispose();
    }
}
