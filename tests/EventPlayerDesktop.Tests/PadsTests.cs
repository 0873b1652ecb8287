/*
 * Drives the pad banks through MainWindowViewModel on the real audio engine. It also checks that
 * official sound-effect labels fetched from the server follow the UI language, and runs the
 * sound-effect pack installer. The collection fixture starts a local server and sets
 * EP_API_BASE_URL and EP_SFX_CDN_BASE before these tests run. Pad labels, files and volume written
 * in one view model are read back from a new one. The test then resets them, because those
 * settings persist into later tests.
 */
using Avalonia.Headless.XUnit;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.App.ViewModels;
using EventPlayerDesktop.Core.Audio;
using EventPlayerDesktop.Core.Network;
using EventPlayerDesktop.Core.SoundEffects;

namespace EventPlayerDesktop.Tests;

/// <summary>Pads through the app's own view models on the real engine, and the sound-effect pack service.</summary>
[Collection("stand-in server")]
public class PadsTests(StandInServerFixture server)
{
    /// <summary>
    /// Each call writes into a new temp folder, so equal names never collide.
    /// </summary>
    private static string Wav(string name, double seconds) => TestFiles.WriteWav(Path.Combine(TestFiles.NewFolder(), name), seconds);

    [AvaloniaFact]
    public async Task PadsTriggerBehindTheGateStopFadeAndPersistTheirLabels()
    {
        using (var vm = new MainWindowViewModel())
        {
            var pad = vm.Pads.Bank1.Pads[3];
            pad.Assign(Wav("horn.wav", 3));
            // With the default gate the trigger plays nothing and opens the account panel instead.
            pad.TriggerCommand.Execute(null);
            Assert.False(pad.IsActive);
            Assert.True(vm.IsAccountPanelOpen, "a free, logged-out user is sent to log in");

            // Replacing the gate delegate lets the remaining triggers reach the engine.
            vm.Pads.CanTrigger = () => true;
            // Bank index 0, pad 3: the same pad, so IsActive is read from it.
            vm.Pads.AssignAndTrigger(0, 3, pad.FilePath!);
            Assert.True(pad.IsActive);
            // The wait lets the deck advance; Refresh then copies its playing state and progress
            // into the bank.
            await Task.Delay(300);
            vm.Pads.Refresh();
            Assert.True(vm.Pads.Bank1.IsPlaying);
            Assert.True(vm.Pads.Bank1.Progress > 0);

            vm.Pads.Bank1.StopCommand.Execute(null);
            Assert.False(vm.Pads.Bank1.IsPlaying);
            Assert.False(pad.IsActive);

            // A short 0.2 s fade keeps the awaited fade-out quick.
            vm.Pads.Bank1.FadeSeconds = 0.2;
            pad.TriggerCommand.Execute(null);
            await vm.Pads.Bank1.FadeOutCommand.ExecuteAsync(null);
            Assert.False(vm.Pads.Bank1.IsPlaying);

            // A pad triggered while a fade-out runs keeps playing past the fade's end.
            pad.TriggerCommand.Execute(null);
            // The fade is started but not awaited, so the second trigger lands while it is still
            // running.
            var fading = vm.Pads.Bank1.FadeOutCommand.ExecuteAsync(null);
            pad.TriggerCommand.Execute(null);
            await fading;
            await Task.Delay(300);
            vm.Pads.Refresh();
            Assert.True(vm.Pads.Bank1.IsPlaying);

            // The label and bank volume are set last so the restarted view model can be checked
            // for them.
            pad.Label = "Horn!";
            vm.Pads.Bank1.Volume = 0.5;
        }

        using var restarted = new MainWindowViewModel();
        // DisplayLabel shows the custom label, and the assigned file path was kept as well.
        Assert.Equal(("Horn!", "horn.wav"), (restarted.Pads.Bank1.Pads[3].DisplayLabel, Path.GetFileName(restarted.Pads.Bank1.Pads[3].FilePath)));
        Assert.Equal(0.5, restarted.Pads.Bank1.Volume);
        // Resetting returns the pad to empty and the bank to full volume for later tests.
        restarted.Pads.Bank1.Pads[3].Label = "";
        restarted.Pads.Bank1.Pads[3].FilePath = null;
        restarted.Pads.Bank1.Volume = 1;
    }

    [AvaloniaFact]
    public async Task OfficialLabelsFromTheServerNameThePadsInTheCurrentLanguage()
    {
        // The labels come from the local server through ApiClient, which the fixture's environment
        // variable points there.
        await SoundEffectLabels.InitializeAsync(new ApiClient());
        using var decks = new EventPlayerDesktop.Audio.Windows.AudioDeckSet();
        // The pad is built directly on the first pad deck with an empty label; its picker delegate
        // returns null.
        var pad = new PadViewModel(0, "", "#4A6FA5", decks.PadDecks[0], () => Task.FromResult<string?>(null));
        pad.Assign("/sfx/applause.wav");
        // The path does not exist, so the label comes from the file name alone; the default
        // language gives the Chinese official label.
        Assert.Equal("掌声", pad.DisplayLabel);
        LocalizationService.Instance.SetLanguage("en");
        Assert.Equal("Applause", pad.DisplayLabel);
        // A label equal to the official English name is not treated as custom: switching back to
        // zh-CN still shows the official Chinese label.
        pad.Label = "Applause";
        Assert.Equal("Applause", pad.DisplayLabel);
        LocalizationService.Instance.SetLanguage("zh-CN");
        Assert.Equal("掌声", pad.DisplayLabel);
        // A label that differs from every official name wins over the language.
        pad.Label = "My clap";
        Assert.Equal("My clap", pad.DisplayLabel);
    }

    [Fact]
    public async Task PackServiceInstallsOverwritingWhenAskedAndCancelCleansUp()
    {
        var service = new SoundEffectPackService();
        var target = TestFiles.NewFolder();
        service.SetTargetDir(target);
        // An existing drumroll.wav makes the installer ask; the callback records how many files
        // already exist and returns true to overwrite.
        File.WriteAllText(Path.Combine(target, "drumroll.wav"), "old");
        var asked = 0;
        var (installed, skipped) = await service.InstallAsync(null, existing => { asked = existing; return Task.FromResult(true); }, CancellationToken.None);
        // Three installed, none skipped, and one existing file reported.
        Assert.Equal((3, 0, 1), (installed, skipped, asked));
        Assert.NotEqual("old", File.ReadAllText(Path.Combine(target, "drumroll.wav")));

        var work = Path.Combine(AppTestSetup.AppData, "sfx-pack-work");
        Directory.CreateDirectory(work);
        // A leftover .part file in the work folder is what the cleanup is expected to remove.
        File.WriteAllText(Path.Combine(work, "EventPlayer-SoundEffects-v1.zip.part"), "partial");
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // An already-cancelled token makes the install throw a cancellation exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.InstallAsync(null, _ => Task.FromResult(false), cancelled.Token));
        service.CancelAndCleanup();
        Assert.False(Directory.Exists(work));
    }
}
