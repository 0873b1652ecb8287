/*
 * Checks the small stores and the audio maths. The JSON stores must round-trip their records;
 * audio preferences fall back to defaults when missing or corrupt, while the other stores load
 * null. The tests also cover the balance and crossfade curves, the VU meter's attack, release,
 * peak hold and clip hold, the spectrum analyser's band placement and idle decay, and the
 * auto-play queue's order and shuffle. Finally they check parsing of the update descriptor. Each
 * test uses a fresh temporary folder and no shared state.
 */
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Library;
using EventPlayerDesktop.Core.Models;
using EventPlayerDesktop.Core.Network;
using EventPlayerDesktop.Core.Playback;
using EventPlayerDesktop.Core.Update;

namespace EventPlayerDesktop.Tests;

public class CoreStoreAndMathTests
{
    [Fact]
    public void AudioPreferencesRoundTripAndDefaultWhenMissingOrCorrupt()
    {
        var folder = TestFiles.NewFolder();
        var path = Path.Combine(folder, "sub", "audio-preferences.json");
        // The file does not exist yet, so Load returns the defaults: ASIO, 48000 Hz and 100 ms.
        Assert.Equal(("ASIO", 48000, 100), (AudioPreferencesStore.Load(path).Backend, AudioPreferencesStore.Load(path).SampleRate, AudioPreferencesStore.Load(path).BufferMilliseconds));

        var saved = new AudioPreferences("MME", null, null, 44100, 60, "1", [new AudioSlotRoute("T1", "MME", "1", 2, 3, 4)], 512);
        // The path sits in a sub folder that does not exist yet; the Load that follows succeeds,
        // so Save has created it.
        AudioPreferencesStore.Save(path, saved);
        var loaded = AudioPreferencesStore.Load(path);
        // The sixth constructor argument comes back as MmeDevice, and the slot route comes back
        // equal to the one saved.
        Assert.Equal(("MME", "1", 44100, 60, 512), (loaded.Backend, loaded.MmeDevice, loaded.SampleRate, loaded.BufferMilliseconds, loaded.AsioBufferSamples));
        Assert.Equal(new AudioSlotRoute("T1", "MME", "1", 2, 3, 4), Assert.Single(loaded.Routes!));

        File.WriteAllText(path, "{ not json");
        // Corrupt preferences fall back to the defaults rather than loading null as the other
        // stores do.
        Assert.Equal("ASIO", AudioPreferencesStore.Load(path).Backend);
    }

    [Fact]
    public void JsonStoresRoundTripAndLoadNullWhenCorrupt()
    {
        var folder = TestFiles.NewFolder();
        var pads = Path.Combine(folder, "pads.json");
        PadConfigStore.Save(pads, new PadsConfig([new PadBankConfig("A", [new PadConfig("Horn", "#FF0000", "/sfx/horn.wav", 0.7)], 0.5)]));
        var bank = Assert.Single(PadConfigStore.Load(pads)!.Banks);
        Assert.Equal(("Horn", 0.5), (bank.Pads[0].Label, bank.Volume));

        var session = Path.Combine(folder, "session-state.json");
        SessionStateStore.Save(session, new AppSessionState("FourDecks", 0.6, 120, [new DeckSessionState("/m/a.wav", 0.9, 0.4, 0.6, 12.5)], DateTime.UtcNow));
        Assert.Equal(12.5, SessionStateStore.Load(session)!.Decks[0].PositionSeconds);

        var auto = Path.Combine(folder, "auto-play.json");
        AutoPlayStore.Save(auto, new AutoPlaySavedState([new AutoPlaySavedTrack("/m/a.wav", 5, 60)], 4, true, false));
        var autoLoaded = AutoPlayStore.Load(auto)!;
        Assert.Equal((5d, 60d, true), (autoLoaded.Tracks[0].StartSeconds, autoLoaded.Tracks[0].EndSeconds, autoLoaded.LoopList));

        var account = Path.Combine(folder, "session.json");
        AccountSessionStore.Save(account, new AccountSession("tok", 7, "dj", "DJ", "+8613800000000", "dj@example.test", false, ""));
        Assert.Equal((7L, "tok"), (AccountSessionStore.Load(account)!.UserId, AccountSessionStore.Load(account)!.Token));
        // Clear removes the saved account session, so Load returns null afterwards.
        AccountSessionStore.Clear(account);
        Assert.Null(AccountSessionStore.Load(account));

        foreach (var path in new[] { pads, session, auto, account })
            File.WriteAllText(path, "garbage");
        // All four stores return null on unparsable content instead of throwing.
        Assert.Null(PadConfigStore.Load(pads));
        Assert.Null(SessionStateStore.Load(session));
        Assert.Null(AutoPlayStore.Load(auto));
        Assert.Null(AccountSessionStore.Load(account));
    }

    [Fact]
    public void BalanceAndCrossfadeCurves()
    {
        // A balance of 100 is the centre, with both sides at full gain.
        Assert.Equal((1f, 1f), (BalanceMath.LeftFactor(100), BalanceMath.RightFactor(100)));
        // At 150 only the left side is lowered: (200 − 150) / 100 = 0.5.
        Assert.Equal((0.5f, 1f), (BalanceMath.LeftFactor(150), BalanceMath.RightFactor(150)));
        // Values below the range clamp: −50 leaves the left at full and mutes the right.
        Assert.Equal((1f, 0f), (BalanceMath.LeftFactor(-50), BalanceMath.RightFactor(-50)));

        var (outgoing, incoming) = CrossfadeMath.EqualPower(0.5);
        // Halfway through, an equal-power fade gives about 0.7071 to the outgoing side, and the
        // squares of the two gains add up to 1.
        Assert.Equal(0.7071, outgoing, 3);
        Assert.Equal(1.0, outgoing * outgoing + incoming * incoming, 4);
        // A position past the end clamps to the fully crossed state.
        Assert.Equal((0f, 1f), CrossfadeMath.Linear(2));
        // Both cases are expected to return the end value of 1.
        Assert.Equal(1f, CrossfadeMath.Ramp(0, 1, 9, 10));
        Assert.Equal(1f, CrossfadeMath.Ramp(0, 1, 0, 1));
    }

    [Fact]
    public void VuMeterRisesFastFallsSlowHoldsPeakAndFlagsClips()
    {
        var meter = new DigitalVuMeter();
        // A peak of 1 on the left flags clipping; 0.2 on the right does not.
        var loud = meter.Update(0.125f, 0.125f, 1f, 0.2f, 16);
        Assert.True(loud.Left.Clipping);
        Assert.False(loud.Right.Clipping);
        for (var i = 0; i < 10; i++) loud = meter.Update(0.125f, 0.125f, 0.5f, 0.2f, 16);
        // Ten updates at a peak of 0.5 let the VU level settle near 0.77.
        Assert.Equal(0.77, loud.Left.VuLevel, 2);

        // A single silent update after loud input must not drop the level in one frame.
        var held = meter.Update(0, 0, 0, 0, 16);
        Assert.True(held.Left.VuLevel > 0.3f, "release is slower than one frame");
        Assert.Equal(loud.Left.PeakHoldLevel, held.Left.PeakHoldLevel, 3);
        Assert.True(held.Left.Clipping, "clip is held for 300 ms");

        DigitalMeterFrame later = held;
        // Sixty more silent updates take the level below 0.01, let the peak hold decay and clear
        // the clip flag.
        for (var i = 0; i < 60; i++) later = meter.Update(0, 0, 0, 0, 16);
        Assert.True(later.Left.VuLevel < 0.01f);
        Assert.True(later.Left.PeakHoldLevel < held.Left.PeakHoldLevel);
        Assert.False(later.Left.Clipping);
    }

    [Fact]
    public void SpectrumPutsAToneInItsBandAndDecaysWhenIdle()
    {
        var analyzer = new SpectrumAnalyzer(32, 1024);
        // A 1000 Hz sine sampled at 48000 Hz, filling one 1024-sample block.
        var samples = Enumerable.Range(0, 1024).Select(i => (float)Math.Sin(2 * Math.PI * 1000 * i / 48000)).ToArray();
        // Repeating the analysis lets the bars rise to their steady level.
        for (var i = 0; i < 10; i++) analyzer.Analyze(samples, samples.Length, 48000);
        var loudest = Array.IndexOf(analyzer.Bars, analyzer.Bars.Max());
        Assert.True(analyzer.Bars[loudest] > 0.9f);
        // The lowest and highest bars stay below half, so the tone shows up in one band only.
        Assert.True(analyzer.Bars[0] < 0.5f && analyzer.Bars[^1] < 0.5f);

        var before = analyzer.Bars[loudest];
        analyzer.Analyze([], 0, 48000);
        // Empty input multiplies each bar by 0.88 instead of clearing it.
        Assert.Equal(before * 0.88f, analyzer.Bars[loudest], 3);
        // A size of 1000 is refused, while 1024 is accepted.
        Assert.Throws<ArgumentException>(() => new SpectrumAnalyzer(32, 1000));
    }

    [Fact]
    public void AutoPlayQueueOrderStopsAtEndsAndShuffleKeepsEveryTrack()
    {
        var tracks = Enumerable.Range(1, 6).Select(i => new TrackInfo($"/m/{i}.wav", $"T{i}")).ToList();
        var queue = new AutoPlayQueue();
        queue.Reset(tracks);
        Assert.Equal("T1", queue.Current!.Title);
        // Previous on the first track returns null rather than wrapping.
        Assert.Null(queue.Previous());
        Assert.Equal("T2", queue.Next()!.Title);
        queue.SelectIndex(5);
        // Next from the last index returns null because the queue stops at its end.
        Assert.Null(queue.Next());
        Assert.Equal("T1", queue.First()!.Title);

        queue.SelectIndex(2);
        queue.SetMode(AutoPlayMode.Shuffle);
        // Switching to shuffle keeps the current track T3.
        Assert.Equal("T3", queue.Current!.Title);
        var seen = new List<string> { queue.First()!.Title };
        while (queue.Next() is { } next) seen.Add(next.Title);
        Assert.Equal(tracks.Select(t => t.Title).Order(), seen.Order());

        queue.Append([new TrackInfo("/m/7.wav", "T7")]);
        Assert.Equal("T7", queue.Tracks[^1].Title);
        queue.Clear();
        Assert.Null(queue.Current);
    }

    [Fact]
    public void AppUpdateInfoParsesAndRejectsIncompleteJson()
    {
        var info = AppUpdateInfo.Parse("""{"versionCode":12,"versionName":"1.2.0","downloadUrl":"/d/setup.exe","sha256":"ABC","fileSize":10,"changelog":"fixes","forceUpdate":true}""");
        // The parsed sha256 is lower-cased, so ABC is expected as abc.
        Assert.Equal(new AppUpdateInfo(12, "1.2.0", "/d/setup.exe", "abc", 10, "fixes", true), info);
        // Records missing the version code, the name or the download URL, as well as non-object
        // JSON and non-JSON text, all parse to null.
        Assert.Null(AppUpdateInfo.Parse("""{"versionName":"1.2.0","downloadUrl":"/d"}"""));
        Assert.Null(AppUpdateInfo.Parse("""{"versionCode":3}"""));
        Assert.Null(AppUpdateInfo.Parse("[]"));
        Assert.Null(AppUpdateInfo.Parse("not json"));
    }
}
