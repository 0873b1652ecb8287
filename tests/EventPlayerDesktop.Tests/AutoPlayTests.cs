/*
 * Exercises automatic playback end to end: a real deck set, an engine built over it, and short
 * generated WAV files. Each test builds an AutoPlayEngine over the first two decks and gives it a
 * playlist. It then drives the engine with Start, Next, Previous, PlayFrom and the stop calls, and
 * polls the engine and deck states until the expected transition appears. The view model tests run
 * the same feature through MainWindowViewModel: the login gate, the queue saved across a restart,
 * and the panel's summary texts.
 */
using Avalonia.Headless.XUnit;
using EventPlayerDesktop.App.ViewModels;
using EventPlayerDesktop.Audio.Windows;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Models;
using EventPlayerDesktop.Core.Playback;

namespace EventPlayerDesktop.Tests;

/// <summary>Auto-play on the real decks and engine (the stand-in ASIO device), with short WAVs.</summary>
public sealed class AutoPlayTests : IDisposable
{
    /// <summary>
    /// The engine and every AutoPlayEngine in this class share these decks, so deck 0 and deck 1
    /// states show what auto-play is doing.
    /// </summary>
    private readonly AudioDeckSet _decks = new();
    private readonly IAudioEngine _engine;
    private readonly string _folder = TestFiles.NewFolder();

    public AutoPlayTests()
    {
        // Raising the pool's minimum lets many pool threads start at once instead of being added
        // gradually, so background audio work is not held up while the tests poll with time
        // limits.
        ThreadPool.SetMinThreads(16, 16);
        // The engine is created over the same deck set the tests drive.
        _engine = AudioEngineFactory.Create(null, _decks).Engine;
    }

    public void Dispose()
    {
        // The engine is disposed before the decks it was created over.
        _engine.Dispose();
        _decks.Dispose();
    }

    private string Wav(string name, double seconds) => TestFiles.WriteWav(Path.Combine(_folder, name + ".wav"), seconds);

    /// <summary>
    /// Tracks built without a range pass zero for both the start and the end.
    /// </summary>
    private static TrackInfo Track(string path, double start = 0, double end = 0)
        => new(path, Path.GetFileNameWithoutExtension(path), Start: TimeSpan.FromSeconds(start), End: TimeSpan.FromSeconds(end));


    /// <summary>
    /// Alternates the two decks and uses a 300 ms crossfade, short enough to fit inside the
    /// one-second test files; callers dispose the engine with using.
    /// </summary>
    private AutoPlayEngine Engine(params TrackInfo[] tracks)
    {
        var engine = new AutoPlayEngine(_decks.Decks[0], _decks.Decks[1]) { Crossfade = TimeSpan.FromMilliseconds(300) };
        engine.SetPlaylist(tracks);
        return engine;
    }

    [Fact]
    public void PlayAdvancesWithACrossfadeThenEnds()
    {
        using var engine = Engine(Track(Wav("a", 1)), Track(Wav("b", 1)));
        engine.Start();
        Assert.Equal(AutoPlayState.Playing, engine.State);
        // With one-second tracks and a 300 ms crossfade, the crossfade has to begin before the
        // first track's last 300 ms, while it is still sounding.
        Assert.True(TestFiles.WaitFor(() => engine.State == AutoPlayState.Crossfading));
        Assert.True(_decks.Decks[0].State == DeckPlaybackState.Playing && _decks.Decks[1].State == DeckPlaybackState.Playing, "both decks sound during the crossfade");
        // Once the crossfade finishes, deck 1 becomes the active deck and the state returns to
        // Playing.
        Assert.True(TestFiles.WaitFor(() => engine.ActiveDeckIndex == 1 && engine.State == AutoPlayState.Playing));
        Assert.Equal("b", engine.Current!.Title);
        Assert.True(TestFiles.WaitFor(() => engine.State == AutoPlayState.Ended));
    }

    [Fact]
    public void NextAndPreviousSwitchAtOnce()
    {
        using var engine = Engine(Track(Wav("a", 5)), Track(Wav("b", 5)), Track(Wav("c", 5)));
        engine.Start();
        engine.Next();
        Assert.Equal(("b", AutoPlayState.Playing, 1), (engine.Current!.Title, engine.State, engine.ActiveDeckIndex));
        // A manual Next switches at once: the outgoing deck is left Loaded rather than faded out.
        Assert.Equal(DeckPlaybackState.Loaded, _decks.Decks[0].State);
        engine.Previous();
        Assert.Equal("a", engine.Current!.Title);
        // On the first track, Previous keeps the current track instead of wrapping or clearing it.
        engine.Previous();
        Assert.Equal("a", engine.Current!.Title);
    }

    [Fact]
    public void LoopWrapsToTheFirstTrackAndPreloadsIt()
    {
        using var engine = Engine(Track(Wav("a", 5)), Track(Wav("b", 5)), Track(Wav("c", 1)));
        engine.LoopList = true;
        engine.Start();
        engine.Next();
        engine.Next();
        Assert.Equal("c", engine.Current!.Title);
        // The standby deck is whichever of the two is not active.
        var standby = _decks.Decks[1 - engine.ActiveDeckIndex];
        Assert.Equal("a", standby.Track!.Title);
        // Track c lasts only one second, so its natural end should wrap playback to the preloaded
        // a.
        Assert.True(TestFiles.WaitFor(() => engine.Current!.Title == "a" && engine.State == AutoPlayState.Playing));
    }

    [Fact]
    public void TheEditedRangeIsHonouredAndReplayingTheCurrentTrackIsIgnored()
    {
        var ranged = Track(Wav("r", 6), start: 2, end: 3);
        using var engine = Engine(ranged, Track(Wav("z", 5)));
        engine.Start();
        // Playback begins at the 2 s in point; the precision of 0 rounds the position to whole
        // seconds.
        Assert.Equal(2, _decks.Decks[0].Position.TotalSeconds, 0);
        Thread.Sleep(300);
        var before = _decks.Decks[0].Position;
        engine.PlayFrom(ranged);
        // PlayFrom on the track that is already playing must not reset the position to the in
        // point.
        Assert.True(_decks.Decks[0].Position >= before, "the playing track is not restarted");
        // With the out point at 3 s, the six-second file ends after about one second of play.
        Assert.True(TestFiles.WaitFor(() => engine.Current!.Title == "z"), "the out point ends the track at 3 s");
    }

    [Fact]
    public void AFirstTrackThatCannotLoadEndsTheRun()
    {
        var broken = Path.Combine(_folder, "broken.wav");
        // Writes text under a .wav name so that loading it fails.
        File.WriteAllText(broken, "not audio");
        using var engine = Engine(Track(broken), Track(Wav("ok", 2)));
        engine.Start();
        // The run ends at the first track rather than skipping ahead to the playable one.
        Assert.Equal(AutoPlayState.Ended, engine.State);
        Assert.NotEqual(DeckPlaybackState.Playing, _decks.Decks[0].State);
    }

    [Fact]
    public void AStopWithFadeInTheFadeInRestoresTheWholeVolumeAndNextOrPauseWaitsForANewStart()
    {
        using var engine = Engine(Track(Wav("a", 5)), Track(Wav("b", 5)));
        // A one-second crossfade makes the fade-in still be running 300 ms after Start, so the
        // stop arrives in the middle of it.
        engine.Crossfade = TimeSpan.FromSeconds(1);
        _decks.Decks[0].Volume = 0.9f;
        engine.Start();
        Thread.Sleep(300);
        engine.StopWithFade();
        engine.Next();
        engine.Pause();
        engine.Resume();
        // After StopWithFade, Next, Pause and Resume change neither the current track nor the
        // Stopped state.
        Assert.Equal(("a", AutoPlayState.Stopped), (engine.Current!.Title, engine.State));
        Assert.True(TestFiles.WaitFor(() => _decks.Decks.All(d => d.State != DeckPlaybackState.Playing)));
        Assert.Equal(AutoPlayState.Stopped, engine.State);
        // The deck's own 0.9 volume is back once the fade ends, even though the fade began partway
        // through a fade-in.
        Assert.Equal(0.9f, _decks.Decks[0].Volume, 2);
    }

    [Fact]
    public void ShuffleKeepsEveryTrack()
    {
        var tracks = Enumerable.Range(0, 8).Select(i => Track(Wav($"s{i}", 5))).ToArray();
        using var engine = Engine();
        engine.SetPlaylist(tracks, AutoPlayMode.Shuffle);
        engine.Start();
        var played = new List<string> { engine.Current!.Title };
        for (var i = 1; i < tracks.Length; i++)
        {
            engine.Next();
            played.Add(engine.Current!.Title);
        }
        // Sorting both lists shows that the eight tracks were each played exactly once, whatever
        // order the shuffle chose.
        Assert.Equal(tracks.Select(t => t.Title).Order(), played.Order());
    }
}

/// <summary>AutoPlayViewModel as the main window joins it: gate, persistence and the panel's texts.</summary>
public class AutoPlayViewModelTests
{
    [AvaloniaFact]
    public void FreeUserIsBlockedAndTheQueuePersists()
    {
        var folder = TestFiles.NewFolder();
        var a = TestFiles.WriteWav(Path.Combine(folder, "a.wav"), 2);
        var b = TestFiles.WriteWav(Path.Combine(folder, "b.wav"), 3);
        using (var vm = new MainWindowViewModel())
        {
            // Clearing first means leftovers from a previous run do not affect the count, the
            // duration or the restored list.
            vm.AutoPlay.ClearCommand.Execute(null);
            vm.AutoPlay.AddPaths([a, b], replace: true);
            vm.AutoPlay.Tracks[1].StartSeconds = 1;
            vm.AutoPlay.ToggleLoopCommand.Execute(null);
            // Track a gives 2 s and track b gives 3 s less its 1 s start, so 2 + 2 = 4 s, shown as
            // 0:04.
            Assert.Equal(("2 首", "0:04"), (vm.AutoPlay.TrackCountText, vm.AutoPlay.TotalDurationText));

            vm.AutoPlay.PlayCommand.Execute(null);
            Assert.False(vm.AutoPlay.IsEngineRunning);
            // With no account, Play does not start the engine and opens the account panel instead.
            Assert.True(vm.IsAccountPanelOpen, "a logged-out user is sent to log in first");
        }

        // A fresh view model has to reload the queue, b's start point and the loop flag that the
        // first instance saved.
        using var restarted = new MainWindowViewModel();
        Assert.Equal(["a", "b"], restarted.AutoPlay.Tracks.Select(t => t.Title));
        Assert.Equal(1, restarted.AutoPlay.Tracks[1].StartSeconds);
        Assert.True(restarted.AutoPlay.LoopList);
        // Looking b up by path gives its saved start of 1 and an end of 0.
        Assert.Equal((1d, 0d), restarted.AutoPlay.GetConfiguredRange(b));

        // Overriding CanPlay gets past the account gate so the engine can actually run.
        restarted.AutoPlay.CanPlay = () => true;
        restarted.AutoPlay.PlayCommand.Execute(null);
        // Refresh pulls the engine's state into the track rows before IsCurrent is checked.
        restarted.AutoPlay.Refresh();
        Assert.True(restarted.AutoPlay.IsEngineRunning);
        Assert.True(restarted.AutoPlay.Tracks[0].IsCurrent);
        restarted.AutoPlay.StopCommand.Execute(null);
        restarted.AutoPlay.ClearCommand.Execute(null);
    }
}
