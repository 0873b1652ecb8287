using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EventPlayerDesktop.App;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.Tests;

/// <summary>The main window as the app builds it, with every desk and panel shown in turn.</summary>
public class ViewTests
{
    [AvaloniaFact]
    public void EveryDeskAndPanelLaysOutWithTheirData()
    {
        using var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // Pro layouts and panels are shown directly here, behind the gate a user would meet.
        foreach (var mode in new[] { DeskMode.FourTrack, DeskMode.TwoTrackTwoPads, DeskMode.TwoTrack })
        {
            vm.DeskMode = mode;
            Dispatcher.UIThread.RunJobs();
        }
        var wav = TestFiles.WriteWav(Path.Combine(TestFiles.NewFolder(), "view.wav"), 1);
        vm.Library.OpenTrackDetail(new LibraryTrackViewModel(new EventPlayerDesktop.Core.Library.LibraryTrack(wav, wav, "view")));
        vm.AutoPlay.AddPath(wav);
        foreach (var open in new Action<bool>[]
                 {
                     v => vm.IsSettingsPanelOpen = v, v => vm.IsPadSettingsOpen = v, v => vm.IsAccountPanelOpen = v,
                     v => vm.IsPremiumPanelOpen = v, v => vm.IsAboutPanelOpen = v, v => vm.IsTrackDetailOpen = v,
                     v => vm.IsAutoPlayPanelOpen = v, v => vm.IsLyricsPanelOpen = v, v => vm.IsPremiumPromptOpen = v,
                 })
        {
            open(true);
            Dispatcher.UIThread.RunJobs();
            open(false);
        }
        Assert.True(window.IsVisible);
        vm.AutoPlay.ClearCommand.Execute(null);
        window.CloseForUpdate();
    }
}
