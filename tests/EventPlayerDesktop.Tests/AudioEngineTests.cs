/*
 * Runs the audio engine that AudioEngineFactory builds over an AudioDeckSet, drives its decks and
 * reads its meters while it plays in real time, so most assertions poll with TestFiles.WaitFor or
 * sleep. Each test instance gets its own engine, deck set and temp folder, and Dispose shuts the
 * engine down before the decks. AudioProviderTests checks single sample providers synchronously:
 * NAudio SignalGenerator sines go through a provider, and the output is measured by reading
 * buffers.
 */
using EventPlayerDesktop.Audio.Windows;
using EventPlayerDesktop.Core.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EventPlayerDesktop.Tests;

/// <summary>The decks and mixer as the app starts them: AudioEngineFactory on the stand-in ASIO driver.</summary>
public sealed class AudioEngineTests : IDisposable
{
    private readonly AudioDeckSet _decks = new();
    private readonly IAudioEngine _engine;
    private readonly string _folder = TestFiles.NewFolder();

    public AudioEngineTests()
    {
        // The tests block their threads while they wait; enough pool threads keep the decks' loop
        // timers on time meanwhile.
        ThreadPool.SetMinThreads(16, 16);
        _engine = AudioEngineFactory.Create(null, _decks).Engine;
    }

    public void Dispose()
    {
        _engine.Dispose();
        _decks.Dispose();
    }


    /// <summary>
    /// Each deck index writes its own tone{deck}.wav, a 1000 Hz tone, in the test folder, and the
    /// loaded deck is returned for further calls.
    /// </summary>
    private IDeck LoadTone(int deck, double seconds, double amplitude = 0.5)
    {
        _engine.Decks[deck].Load(TestFiles.WriteWav(Path.Combine(_folder, $"tone{deck}.wav"), seconds, 1000, amplitude));
        return _engine.Decks[deck];
    }

    [Fact]
    public void FactoryStartsAsioEngineOnTheStandInDriver()
    {
        var engine = Assert.IsType<AsioMultichannelEngine>(_engine);
        Assert.True(engine.IsStarted);
        // The engine reports the driver's name, 8 output channels and 48 kHz.
        Assert.Equal(("Stand-in ASIO Driver", 8, 48000), (engine.DriverName, engine.OutputChannelCount, engine.SampleRate));
    }

    [Fact]
    public void DeckLoadsPlaysAdvancesAndEnds()
    {
        var deck = LoadTone(0, 0.6);
        Assert.Equal(DeckPlaybackState.Loaded, deck.State);
        Assert.Equal(0.6, deck.Duration.TotalSeconds, 2);
        deck.Play();
        // Position passing 150 ms shows the output is pulling audio; the short tone then plays out
        // to Ended.
        Assert.True(TestFiles.WaitFor(() => deck.Position > TimeSpan.FromMilliseconds(150)));
        Assert.True(TestFiles.WaitFor(() => deck.State == DeckPlaybackState.Ended));
        Assert.Throws<FileNotFoundException>(() => deck.Load(Path.Combine(_folder, "missing.wav")));
    }

    [Fact]
    public void PauseStopSeekAndLoopActOnTheDeck()
    {
        var deck = LoadTone(1, 4);
        deck.Play();
        Assert.True(TestFiles.WaitFor(() => deck.Position > TimeSpan.FromMilliseconds(100)));
        deck.Pause();
        var paused = deck.Position;
        Thread.Sleep(200);
        // A position that is unchanged after 200 ms confirms the pause.
        Assert.Equal((DeckPlaybackState.Paused, paused), (deck.State, deck.Position));

        // Seek works while paused, and Stop returns the deck to Loaded at zero.
        deck.Seek(TimeSpan.FromSeconds(3));
        Assert.Equal(3, deck.Position.TotalSeconds, 1);
        deck.Stop();
        Assert.Equal((DeckPlaybackState.Loaded, TimeSpan.Zero), (deck.State, deck.Position));

        // Setting a loop moves the position to its start; after a second of play the position
        // stays inside the 1.0–1.3 s loop, with margin for timer and buffer latency.
        deck.SetLoop(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1.3));
        Assert.Equal(1, deck.Position.TotalSeconds, 1);
        deck.Play();
        Thread.Sleep(1000);
        Assert.True(deck.IsLooping);
        Assert.InRange(deck.Position.TotalSeconds, 0.95, 1.45);
        // A loop whose end comes before its start is rejected.
        Assert.Throws<ArgumentException>(() => deck.SetLoop(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void FadeRampsTheDeckLevel()
    {
        var deck = LoadTone(2, 4);
        deck.Volume = 1;
        deck.Play();
        Assert.True(TestFiles.WaitFor(() => deck.RmsLevel > 0.3f));
        // The fade moves Volume itself toward 0 over 300 ms, and the 2000 ms wait covers the ramp
        // plus the meter's fall.
        deck.FadeTo(0, TimeSpan.FromMilliseconds(300));
        Assert.True(TestFiles.WaitFor(() => deck.Volume < 0.01f && deck.RmsLevel < 0.01f, 2000));
    }

    [Fact]
    public void MetersAndSpectrumFollowTheMixAndBalance()
    {
        var deck = LoadTone(0, 4);
        // The master peak is exactly 0 before anything plays.
        Assert.Equal(0f, _engine.MasterPeakLevel);
        deck.Play();
        Assert.True(TestFiles.WaitFor(() => _engine.MasterLeftPeakLevel > 0.2f && _engine.MasterRightPeakLevel > 0.2f));
        Assert.True(TestFiles.WaitFor(() => _engine.GetMasterSpectrum().Max() > 0.2f));

        _engine.OutputBalance = 200; // full right: the left-side decks (1 and 3) fall silent
        Assert.True(TestFiles.WaitFor(() => _engine.MasterPeakLevel == 0f));
        _engine.OutputBalance = 100;
        Assert.True(TestFiles.WaitFor(() => _engine.MasterPeakLevel > 0.2f));

        deck.Stop();
        // After Stop, both the master peak and the master RMS must reach exactly 0.
        Assert.True(TestFiles.WaitFor(() => _engine.MasterPeakLevel == 0f && _engine.MasterRmsLevel == 0f));
        // MasterVolume is clamped, so setting 3 reads back as 1.
        _engine.MasterVolume = 3;
        Assert.Equal(1f, _engine.MasterVolume);
    }

    [Fact]
    public void RoutesMapToOneBasedChannelsAndClamp()
    {
        var engine = (AsioMultichannelEngine)_engine;
        var deck = LoadTone(0, 4);
        deck.Play();
        // Channel 2 is an odd index (right side of the meter); 12 clamps to the last channel, 8.
        engine.SetRoutes([new AudioSlotRoute("T1", "ASIO", engine.DriverName, LeftChannel: 2, RightChannel: 12)]);
        Assert.True(TestFiles.WaitFor(() => _engine.MasterRightPeakLevel > 0.2f));
        Assert.True(TestFiles.WaitFor(() => _engine.MasterLeftPeakLevel == 0f));
        engine.SetRoutes([new AudioSlotRoute("t1", "ASIO", engine.DriverName, ChannelOffset: 2)]);
        Assert.True(TestFiles.WaitFor(() => _engine.MasterLeftPeakLevel > 0.2f && _engine.MasterRightPeakLevel > 0.2f));
    }

    [Fact]
    public void CatalogListsTheStandInDriverWithItsCapabilities()
    {
        var asio = Assert.Single(AudioDeviceCatalog.GetChoices(), c => c.Backend == "ASIO");
        Assert.True(asio.IsAvailable);
        Assert.Equal(8, asio.OutputChannels);
        // Order() sorts the supported rates before comparing, so the driver's listing order does
        // not matter.
        Assert.Equal([44100, 48000, 88200, 96000], asio.SupportedSampleRates!.Order());
        Assert.Equal("Out 1", asio.OutputChannelNames![0]);
        // An unknown driver name is reported as not usable.
        Assert.False(AudioDeviceCatalog.IsAsioDriverUsable("No Such Driver"));
    }
}

public class AudioProviderTests
{
    /// <summary>
    /// A stereo 48 kHz sine at gain 0.5 unless a gain is given.
    /// </summary>
    private static ISampleProvider Sine(double frequency, double gain = 0.5)
        => new SignalGenerator(48000, 2) { Frequency = frequency, Gain = gain, Type = SignalGeneratorType.Sin };

    /// <summary>
    /// Reads 4096-sample buffers and averages only the second half of the reads: with 8 reads the
    /// sum covers reads 4 to 7, and the divisor is 4096 × (8 − 4).
    /// </summary>
    private static float Rms(ISampleProvider provider, int reads = 8)
    {
        var buffer = new float[4096];
        double sum = 0;
        for (var r = 0; r < reads; r++)
        {
            provider.Read(buffer.AsSpan());
            if (r < reads / 2) continue; // let filters settle
            foreach (var s in buffer) sum += s * s;
        }
        return (float)Math.Sqrt(sum / (buffer.Length * (reads - reads / 2)));
    }

    [Fact]
    public void ToneShelvesCutAndBoostTheirBandsOnly()
    {
        var flat = Rms(Sine(100));
        // Low 0 cuts a 100 Hz tone below half the flat RMS and Low 1 lifts it above 1.5 times;
        // High 0 leaves 100 Hz equal to one decimal place but cuts 10 kHz.
        Assert.True(Rms(new ToneSampleProvider(Sine(100)) { Low = 0 }) < flat * 0.5f);
        Assert.True(Rms(new ToneSampleProvider(Sine(100)) { Low = 1 }) > flat * 1.5f);
        Assert.Equal(flat, Rms(new ToneSampleProvider(Sine(100)) { High = 0 }), 1);
        Assert.True(Rms(new ToneSampleProvider(Sine(10000)) { High = 0 }) < flat * 0.5f);
        // A mono source is rejected, since the provider needs two channels.
        Assert.Throws<ArgumentException>(() => new ToneSampleProvider(new SignalGenerator(48000, 1)));
    }

    [Fact]
    public void MeteringReadsPeakAndRmsPerSide()
    {
        var meter = new EventPlayerDesktop.Audio.Windows.MeteringSampleProvider(Sine(1000, 0.5));
        // 9600 floats are 4800 stereo frames, 0.1 s at 48 kHz; a sine of amplitude 0.5 has RMS
        // 0.5/√2 ≈ 0.354.
        meter.Read(new float[9600].AsSpan());
        Assert.Equal(0.5, meter.PeakLevel, 2);
        Assert.Equal(0.354, meter.LeftRmsLevel, 2);
        Assert.Equal(meter.LeftPeakLevel, meter.RightPeakLevel, 3);
    }

    [Fact]
    public void SpectrumProviderPassesAudioThroughAndShowsTheTone()
    {
        var spectrum = new SpectrumSampleProvider(Sine(1000, 0.8));
        var buffer = new float[4096];
        // After ten reads the output buffer still holds the tone near its 0.8 gain, so audio
        // passes through while it is analysed.
        for (var i = 0; i < 10; i++) spectrum.Read(buffer.AsSpan());
        Assert.True(buffer.Max() > 0.7f);
        var bands = spectrum.GetBands();
        Assert.Equal(32, bands.Length);
        Assert.True(bands.Max() > 0.5f);
        // The tone's energy lands in a band above the lowest one, so band 0 stays below the
        // maximum.
        Assert.True(bands[0] < bands.Max());
    }

    [Fact]
    public void WaveformPeaksFollowTheFileLoudness()
    {
        var path = Path.Combine(TestFiles.NewFolder(), "half.wav");
        TestFiles.WriteWav(path, 1, frequency: 0);
        var loud = Path.Combine(Path.GetDirectoryName(path)!, "loud.wav");
        TestFiles.WriteWav(loud, 1, 1000, 0.9);
        // Build returns 50 peak values per file; the quiet file gives exactly 0.1 in every bin,
        // and the 0.9-amplitude tone gives values between 0.8 and 0.95.
        var quiet = WaveformPeakBuilder.Build(path, 50);
        var peaks = WaveformPeakBuilder.Build(loud, 50);
        Assert.Equal(50, peaks.Length);
        Assert.All(quiet, p => Assert.Equal(0.1f, p));
        Assert.All(peaks, p => Assert.InRange(p, 0.8f, 0.95f));
    }
}
