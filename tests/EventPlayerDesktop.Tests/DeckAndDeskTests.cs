/*
 * Drives decks, desk modes, output balance and session restore through MainWindowViewModel on the
 * real audio engine. Each test creates its own view model and generated WAV, issues commands the
 * way the UI would, and then checks the view model's properties. Because those properties follow
 * the engine only when Refresh is called, the polling helper refreshes a deck on every pass. The
 * account gate is lifted in some tests by replacing the deck's permission check. The session test
 * uses three view models in turn to show that state is saved on dispose and read back on
 * construction.
 */
using Avalonia.Headless.XUnit;
using EventPlayerDesktop.App.ViewModels;
using EventPlayerDesktop.Core.Audio;

namespace EventPlayerDesktop.Tests;

/// <summary>Decks, desk modes, balance and session through the app's own view models on the real engine.</summary>
public class DeckAndDeskTests
{
    /// <summary>
    /// Polls every 20 ms until the condition holds or the timeout passes, refreshing the deck first
    /// when one is given; a last check after the deadline catches a change that lands at the very
    /// end.
    /// </summary>
    private static async Task<bool> WaitFor(Func<bool> condition, DeckViewModel? deck = null, int timeoutMs = 4000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            deck?.Refresh();
            if (condition()) return true;
            await Task.Delay(20);
        }
        return condition();
    }

    /// <summary>
    /// Each call writes deck.wav into a fresh folder, so every loaded file is titled deck.
    /// </summary>
    private static string Wav(double seconds) => TestFiles.WriteWav(Path.Combine(TestFiles.NewFolder(), "deck.wav"), seconds);

    [AvaloniaFact]
    public async Task LoadPlayAdvanceSeekAndStop()
    {
        using var vm = new MainWindowViewModel();
        var deck = vm.Decks[1];
        deck.LoadFile(Wav(4), applyAutoPlay: false);
        deck.PlayCommand.Execute(null);
        Assert.True(deck.IsPlaying);
        Assert.True(await WaitFor(() => deck.PositionSeconds > 0.2, deck));

        // Seeking takes a fraction of the length: 0.75 of 4 s is 3 s.
        deck.SeekCommand.Execute(0.75);
        Assert.Equal(3, deck.PositionSeconds, 1);
        deck.StopCommand.Execute(null);
        Assert.Equal((true, 0d), (deck.IsStopped, deck.PositionSeconds));
    }

    [AvaloniaFact]
    public async Task FadeOutStopsAndRestoresTheVolumeAndFadeInRisesToIt()
    {
        using var vm = new MainWindowViewModel();
        var deck = vm.Decks[1];
        deck.FadeSeconds = 0.3;
        deck.LoadFile(Wav(4), applyAutoPlay: false);
        deck.PlayCommand.Execute(null);
        await deck.FadeOutCommand.ExecuteAsync(null);
        Assert.True(deck.IsStopped);
        // After the fade-out stops the deck, the volume returns to its 0.8 level instead of
        // staying at zero.
        Assert.Equal(0.8, deck.Volume, 2);

        deck.FadeInCommand.Execute(null);
        Assert.True(deck.IsPlaying);
        // The fade-in starts playback at once and raises both the level and the volume back to
        // 0.8.
        Assert.True(await WaitFor(() => deck.RmsLevel > 0.2 && deck.Volume > 0.79, deck));

        // Pause and play during a fade-out take over from it: it neither stops the deck nor keeps it quiet.
        var fading = deck.FadeOutCommand.ExecuteAsync(null);
        deck.TogglePlayPauseCommand.Execute(null);
        deck.TogglePlayPauseCommand.Execute(null);
        await fading;
        await Task.Delay(500);
        deck.Refresh();
        // Half a second after the fade's end, the deck is still playing at 0.8.
        Assert.Equal((true, 0.8), (deck.IsPlaying, Math.Round(deck.Volume, 2)));
    }

    [AvaloniaFact]
    public async Task LoopIsPremiumAndHoldsThePlayheadWhenAllowed()
    {
        using var vm = new MainWindowViewModel();
        var deck = vm.Decks[1];
        deck.LoadFile(Wav(4), applyAutoPlay: false);

        // A free user gets the premium prompt, which first sends a logged-out user to log in.
        deck.ToggleLoopCommand.Execute(null);
        Assert.False(deck.HasLoop);
        // The loop stays off, and the account panel opens for the logged-out user.
        Assert.True(vm.IsAccountPanelOpen);

        deck.CanUseLoop = () => true;
        // A 1 s to 1.4 s range makes the loop wrap several times during the 1.2 s wait.
        deck.SetPlaybackRange(1, 1.4);
        deck.ToggleLoopCommand.Execute(null);
        Assert.True(deck.HasLoop);
        deck.PlayCommand.Execute(null);
        await Task.Delay(1200);
        deck.Refresh();
        // The position is checked within the looped range, with a margin for timing.
        Assert.InRange(deck.PositionSeconds, 0.95, 1.6);
    }

    [AvaloniaFact]
    public void FreeUserStaysOnTwoTrack()
    {
        using var vm = new MainWindowViewModel();
        vm.SetDeskModeCommand.Execute("4T");
        // Without an account, both four-deck layouts are refused and the desk stays in two-track
        // mode.
        Assert.True(vm.IsTwoTrack);
        vm.SetDeskModeCommand.Execute("2T+2P");
        Assert.Equal(DeskMode.TwoTrack, vm.DeskMode);
        Assert.True(vm.IsAccountPanelOpen);
    }

    [AvaloniaFact]
    public async Task BalanceSlidesToItsEndsAndCentresAtOnce()
    {
        using var vm = new MainWindowViewModel();
        vm.BalanceAnimationSeconds = 0.3;
        vm.BalanceRightCommand.Execute(null);
        Assert.True(await WaitFor(() => vm.OutputBalance == 200));
        vm.BalanceLeftCommand.Execute(null);
        // Going left is animated, so straight after the command the balance is still above 0.
        Assert.True(vm.OutputBalance > 0, "the slide takes time");
        Assert.True(await WaitFor(() => vm.OutputBalance == 0));
        vm.BalanceCenterCommand.Execute(null);
        // Centring is immediate, with no animation.
        Assert.Equal(100, vm.OutputBalance);
    }

    [AvaloniaFact]
    public void SessionIsSavedOnCloseAndRestoredAtStart()
    {
        var wav = Wav(6);
        using (var first = new MainWindowViewModel())
        {
            first.RestoreLastSession = true;
            first.Decks[2].LoadFile(wav, applyAutoPlay: false);
            // Seeking to half of the 6 s file puts the deck at 3 s, which the next instance should
            // restore.
            first.Decks[2].SeekCommand.Execute(0.5);
            first.Decks[2].Volume = 0.5;
        }

        using (var second = new MainWindowViewModel())
        {
            // Deck 2 is restored with its title, position and volume.
            Assert.Equal("deck", second.Decks[2].Title);
            Assert.Equal(3, second.Decks[2].PositionSeconds, 0);
            Assert.Equal(0.5, second.Decks[2].Volume, 2);
            second.RestoreLastSession = false;
            // With restore turned off, this deck's state must not be brought back by the next
            // instance.
            second.Decks[2].LoadFile(Wav(2), applyAutoPlay: false);
        }

        using var third = new MainWindowViewModel();
        // The third instance leaves deck 2 unloaded, since restore was off when the second one
        // closed.
        Assert.NotEqual(nameof(DeckPlaybackState.Loaded), third.Decks[2].StateText);
        third.RestoreLastSession = true;
    }
}
