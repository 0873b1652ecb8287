/*
 * Shows the real MainWindow headlessly with its view model and cycles the desk modes and panels so
 * each lays out with data. It then uses simulated mouse input to test the cover flight, the
 * difference between a click and a drag on track rows, and shift-drag reordering.
 * Dispatcher.UIThread.RunJobs flushes queued UI work after each change, so layout and bindings run
 * before the next step. Each test ends with CloseForUpdate on the window it showed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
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
            // TwoTrack is last, so the window ends in the two-track layout.
            vm.DeskMode = mode;
            Dispatcher.UIThread.RunJobs();
        }
        var wav = TestFiles.WriteWav(Path.Combine(TestFiles.NewFolder(), "view.wav"), 1);
        // Track detail and auto-play are given a real one-second file so their panels lay out with
        // content.
        vm.Library.OpenTrackDetail(new LibraryTrackViewModel(new EventPlayerDesktop.Core.Library.LibraryTrack(wav, wav, "view")));
        vm.AutoPlay.AddPath(wav);
        foreach (var open in new Action<bool>[]
                 {
                     v => vm.IsSettingsPanelOpen = v, v => vm.IsPadSettingsOpen = v, v => vm.IsAccountPanelOpen = v,
                     v => vm.IsPremiumPanelOpen = v, v => vm.IsAboutPanelOpen = v, v => vm.IsTrackDetailOpen = v,
                     v => vm.IsAutoPlayPanelOpen = v, v => vm.IsLyricsPanelOpen = v, v => vm.IsPremiumPromptOpen = v,
                 })
        {
            // Each panel is opened, flushed and closed, so only one is open at a time.
            open(true);
            Dispatcher.UIThread.RunJobs();
            open(false);
        }
        Assert.True(window.IsVisible);
        // The path queued above is cleared before closing.
        vm.AutoPlay.ClearCommand.Execute(null);
        window.CloseForUpdate();
    }

    [AvaloniaFact]
    public async Task ACoverFliesFromASmallTileAndAClickedTrackIsNotDraggedByALaterPress()
    {
        using var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // A null cover flies from a 30 by 30 tile to a 120 by 120 area over 40 ms; awaiting shows
        // the animation completes.
        await window.FlyCoverAsync(null, new Rect(10, 10, 30, 30), new Rect(300, 300, 120, 120), TimeSpan.FromMilliseconds(40));

        var wav = TestFiles.WriteWav(Path.Combine(TestFiles.NewFolder(), "row.wav"), 1);
        // The track is added straight to Tracks and flushed so its ListBoxItem exists to hit.
        vm.Library.Tracks.Add(new LibraryTrackViewModel(new EventPlayerDesktop.Core.Library.LibraryTrack(wav, wav, "row")));
        Dispatcher.UIThread.RunJobs();
        var row = window.GetVisualDescendants().OfType<ListBoxItem>().First(i => i.DataContext is LibraryTrackViewModel);
        var list = row.FindAncestorOfType<ListBox>()!;
        // 40 px in and halfway down the row, converted to window coordinates because the mouse
        // calls take window points.
        var onRow = row.TranslatePoint(new Point(40, row.Bounds.Height / 2), window)!.Value;
        // A press and a release with no movement count as a click.
        window.MouseDown(onRow, MouseButton.Left);
        window.MouseUp(onRow, MouseButton.Left);
        Assert.True(vm.IsTrackDetailOpen, "a click opens the track's detail");
        vm.IsTrackDetailOpen = false;
        Dispatcher.UIThread.RunJobs();

        // 10 px above the list's bottom edge is below its only row; pressing there and moving must
        // not start a drag of the row clicked earlier, so the ghost layer stays empty.
        var belowRows = list.TranslatePoint(new Point(40, list.Bounds.Height - 10), window)!.Value;
        window.MouseDown(belowRows, MouseButton.Left);
        window.MouseMove(belowRows + new Point(30, 30), RawInputModifiers.LeftMouseButton);
        Assert.Empty(((EventPlayerDesktop.App.Views.IDragGhostHost)window).DragGhostLayer!.Children);
        window.MouseUp(belowRows + new Point(30, 30), MouseButton.Left);
        window.CloseForUpdate();
    }

    [AvaloniaFact]
    public async Task AShiftDragUpToTheTopAndBackDropsOnTheRowUnderThePointer()
    {
        using var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var library = vm.Library;
        library.CreatePlaylistCommand.Execute(null);
        library.NewPlaylistName = "Drag order";
        library.ConfirmCreatePlaylistCommand.Execute(null);
        foreach (var title in new[] { "a", "b", "c" })
            library.AddTrackToSelectedPlaylistCommand.Execute(new LibraryTrackViewModel(new EventPlayerDesktop.Core.Library.LibraryTrack($"/m/{title}.wav", $"/m/{title}.wav", title)));
        // The flush creates the three rows before their positions are read.
        Dispatcher.UIThread.RunJobs();
        var rows = window.GetVisualDescendants().OfType<ListBoxItem>().Where(i => i.DataContext is LibraryTrackViewModel).ToList();
        // Row centres are recomputed on every call because rows shift while the drag animates.
        Point At(int index) => rows[index].TranslatePoint(new Point(40, rows[index].Bounds.Height / 2), window)!.Value;

        // c is dragged up onto a (rows a and b make room), then back down onto b.
        var shiftDrag = RawInputModifiers.LeftMouseButton | RawInputModifiers.Shift;
        // Shift is held from the press, and the 10 px move starts the drag on "c".
        window.MouseDown(At(2), MouseButton.Left, RawInputModifiers.Shift);
        window.MouseMove(At(2) + new Point(0, -10), shiftDrag);
        foreach (var row in new[] { 0, 1 })
        {
            // Each row is hovered, then the delay and forced render ticks let the rows move, and
            // the second move hit-tests against the new positions.
            window.MouseMove(At(row), shiftDrag);
            await Task.Delay(200);
            AvaloniaHeadlessPlatform.ForceRenderTimerTick(5);
            window.MouseMove(At(row), shiftDrag);
        }
        // Releasing over row 1 puts "c" between "a" and "b".
        window.MouseUp(At(1), MouseButton.Left, RawInputModifiers.Shift);
        Assert.Equal(["a", "c", "b"], library.Tracks.Select(t => t.Title));

        // The playlist is deleted and confirmed so it does not remain in the library database.
        library.DeleteSelectedPlaylistCommand.Execute(null);
        library.ConfirmActionCommand.Execute(null);
        window.CloseForUpdate();
    }
}
