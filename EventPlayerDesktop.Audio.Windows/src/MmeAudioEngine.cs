using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EventPlayerDesktop.Audio.Windows;

public sealed class MmeAudioEngine : MixerAudioEngineBase
{
    private readonly WaveOut _output;

    public MmeAudioEngine(AudioDeckSet deckSet, int deviceNumber = -1, int sampleRate = 48_000, int bufferMilliseconds = 100)
        : base("NAudio / MME", "", sampleRate, deckSet)
    {
        _output = new WaveOut
        {
            DeviceNumber = deviceNumber,
            NumberOfBuffers = 3,
            // `NumberOfBuffers × BufferMilliseconds` is this backend's entire output latency.
            BufferMilliseconds = Math.Clamp(bufferMilliseconds, 30, 1_000),
        };
        OutputDeviceName = deviceNumber >= 0 && deviceNumber < WaveOut.DeviceCount
            ? WaveOut.GetCapabilities(deviceNumber).ProductName
            : "系统默认 MME 设备";

        // Feeds the device from the end of the chain, so master volume and spectrum are in this
        // backend's signal path.
        AttachOutput(_output, new SampleToWaveProvider(MasterSpectrum));
    }
}
