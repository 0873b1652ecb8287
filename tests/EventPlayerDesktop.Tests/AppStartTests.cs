/*
 * Starts MainWindowViewModel on the UI thread as the app does, checks that it comes up on the ASIO
 * backend with the two-track desk and four decks, then loads a generated WAV onto the first deck.
 */
using Avalonia.Headless.XUnit;
using EventPlayerDesktop.App.ViewModels;
using EventPlayerDesktop.Core.Audio;

namespace EventPlayerDesktop.Tests;

public class AppStartTests
{
    [AvaloniaFact]
    public void MainViewModelComesUpOnTheRealEngineWithItsDecksJoined()
    {
        using var vm = new MainWindowViewModel();
        Assert.Equal("ASIO", vm.BackendShortLabel);
        Assert.True(vm.IsTwoTrack, "a free user gets the two-track desk");
        Assert.Equal(4, vm.Decks.Count);

        var wav = TestFiles.WriteWav(Path.Combine(TestFiles.NewFolder(), "load.wav"), 1);
        vm.Decks[0].LoadFile(wav, applyAutoPlay: false);
        Assert.Equal(nameof(DeckPlaybackState.Loaded), vm.Decks[0].StateText);
        Assert.Equal("load", vm.Decks[0].Title);
    }
}
