/*
 * Base for engines that play every deck through one stereo float mix at a fixed sample rate. The
 * constructor builds the chain mixer → tone → meter → master volume → spectrum and adds every deck
 * and pad deck, resampling any whose rate differs. Master controls read from or write to the
 * matching stage. A subclass opens its device and calls AttachOutput with a provider over the end
 * of the chain, and until then Start does nothing. Output balance (0..200) is turned into left and
 * right factors and written into the decks' balance gain.
 */
using System;
using System.Collections.Generic;
using EventPlayerDesktop.Core.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EventPlayerDesktop.Audio.Windows;

public abstract class MixerAudioEngineBase : IAudioEngine
{
    private readonly WasapiDeck[] _decks;
    private readonly WasapiDeck[] _padDecks;
    private IWavePlayer? _output;
    private bool _disposed;
    private float _outputBalance = 100f;

    protected MixerAudioEngineBase(string backendName, string outputDeviceName, int sampleRate, AudioDeckSet deckSet)
    {
        BackendName = backendName;
        OutputDeviceName = outputDeviceName;
        var format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        // ReadFully keeps the mixer returning full buffers of silence even when no input has data.
        Mixer = new MixingSampleProvider(format) { ReadFully = true };
        MasterTone = new ToneSampleProvider(Mixer);
        // The meter sits before master volume, so the master level readings do not change with
        // MasterVolume.
        MasterMeter = new MeteringSampleProvider(MasterTone);
        Master = new VolumeSampleProvider(MasterMeter) { Volume = 0.8f };
        MasterSpectrum = new SpectrumSampleProvider(Master, 32);
        _decks = deckSet.Decks;
        _padDecks = deckSet.PadDecks;
        foreach (var deck in _decks) Mixer.AddMixerInput(ResampleIfNeeded(deck.Output, sampleRate));
        foreach (var deck in _padDecks) Mixer.AddMixerInput(ResampleIfNeeded(deck.Output, sampleRate));
        // Applies the initial balance of 100 to the decks before any audio is read.
        ApplyBalance();
    }

    private static ISampleProvider ResampleIfNeeded(ISampleProvider source, int sampleRate)
    {
        if (source.WaveFormat.SampleRate != sampleRate)
            return new WdlResamplingSampleProvider(source, sampleRate);
        return source;
    }

    public string BackendName { get; }
    public string OutputDeviceName { get; protected set; }
    public float MasterVolume { get => Master.Volume; set => Master.Volume = Math.Clamp(value, 0f, 1f); }
    public float OutputBalance { get => _outputBalance; set { _outputBalance = Math.Clamp(value, 0f, 200f); ApplyBalance(); } }
    public IReadOnlyList<IDeck> Decks => _decks;
    public IReadOnlyList<IDeck> PadDecks => _padDecks;
    public bool IsStarted { get; private set; }
    protected MixingSampleProvider Mixer { get; }
    protected VolumeSampleProvider Master { get; }
    protected ToneSampleProvider MasterTone { get; }
    protected SpectrumSampleProvider MasterSpectrum { get; }
    protected MeteringSampleProvider MasterMeter { get; }
    public float MasterPeakLevel => MasterMeter.PeakLevel;
    public float MasterLeftPeakLevel => MasterMeter.LeftPeakLevel;
    public float MasterRightPeakLevel => MasterMeter.RightPeakLevel;
    public float MasterLeftRmsLevel => MasterMeter.LeftRmsLevel;
    public float MasterRightRmsLevel => MasterMeter.RightRmsLevel;
    public float MasterRmsLevel => MasterMeter.RmsLevel;
    public float MasterToneHigh { get => MasterTone.High; set => MasterTone.High = value; }
    public float MasterToneLow { get => MasterTone.Low; set => MasterTone.Low = value; }
    public float[] GetMasterSpectrum(int bandCount = 32) => MasterSpectrum.GetBands();

    private void ApplyBalance()
    {
        var leftGain = BalanceMath.LeftFactor(_outputBalance);
        var rightGain = BalanceMath.RightFactor(_outputBalance);
        // Decks 0 and 2 and pad deck 0 get the left factor, and decks 1 and 3 and pad deck 1 get
        // the right factor. This needs at least four decks and two pad decks.
        _decks[0].BalanceGain = _decks[2].BalanceGain = _padDecks[0].BalanceGain = leftGain;
        _decks[1].BalanceGain = _decks[3].BalanceGain = _padDecks[1].BalanceGain = rightGain;
    }

    protected void AttachOutput(IWavePlayer output, IWaveProvider provider)
    {
        _output = output;
        _output.Init(provider);
    }

    public void Start()
    {
        // Start is a no-op after Dispose, when already started, or before AttachOutput.
        if (_disposed || IsStarted || _output is null) return;
        _output.Play();
        IsStarted = true;
    }

    public void Stop()
    {
        if (_disposed || !IsStarted) return;
        _output?.Stop();
        IsStarted = false;
    }

    public virtual void ShowControlPanel() { }

    public virtual void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A failing Stop is ignored so the device is still disposed.
        try { _output?.Stop(); }
        catch { }
        _output?.Dispose();
        _output = null;
    }
}
