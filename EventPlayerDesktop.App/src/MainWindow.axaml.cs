using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.App.ViewModels;
using EventPlayerDesktop.App.Views;

namespace EventPlayerDesktop.App;

public partial class MainWindow : Window, IDragGhostHost
{
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private MainWindowViewModel? _viewModel;
    private DeckDragGhost? _deckGhost;
    private DispatcherTimer? _deckGhostTimer;
    private bool _exitConfirmed;
    private bool _exitDialogOpen;
    private bool _playerAreaAnimating;
    private DispatcherTimer? _playerAreaTimer;
    private DateTime _playerAreaAnimStart;
    private double _playerAreaAnimFrom;
    private double _playerAreaAnimTo;
    private double _playerAreaExpandedHeight;

    public MainWindow()
    {
        InitializeComponent();
        _toastTimer.Tick += (_, _) => HideToast();

        // Set window icon from embedded asset
        using (var iconStream = AssetLoader.Open(new Uri("avares://EventPlayerDesktop.App/Assets/EventPlayer_Logo.png")))
        {
            Icon = new WindowIcon(iconStream);
        }

        // The view model is refreshed every 20 ms, about 50 times a second, on the UI thread.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        _timer.Tick += (_, _) => (DataContext as MainWindowViewModel)?.Refresh();
        _timer.Start();

        DataContextChanged += (_, _) => AttachViewModel();
        SizeChanged += (_, _) => ApplyLayoutHeights();
        LayoutUpdated += (_, _) => ApplyLayoutHeights();
        Opened += (_, _) => Dispatcher.UIThread.Post(ApplyLayoutHeights, DispatcherPriority.Loaded);
        Opened += (_, _) => RunStartupTasksAsync();
        Closing += OnClosing;
        // Unhook from the view model and dispose it on close so no handlers outlive the window.
        Closed += (_, _) =>
        {
            _timer.Stop();
            if (_viewModel is not null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            (DataContext as MainWindowViewModel)?.Dispose();
        };
    }

    private async Task RunStartupTasksAsync()
    {
        try
        {
            // Let the first frame (splash rendering, etc.) settle before pack
            // downloads / menu builds compete with it.
            await Task.Delay(1500);

            if (DataContext is MainWindowViewModel vm)
                await SoundEffectPackCoordinator.RunStartupAsync(this, vm.Pads, PickFolderAsync);

            UpdateCoordinator.ScheduleStartupCheck(this, TimeSpan.Zero);
        }
        catch
        {
            // Startup checks are strictly optional.
        }
    }

    /// <summary>
    /// Closing is always cancelled until the user confirms; the dialog is opened from a posted
    /// callback, and a confirmed answer calls Close again, which then passes through because
    /// _exitConfirmed is set.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_exitConfirmed)
            return;

        e.Cancel = true;
        // A second close request while the dialog is up is swallowed, so only one confirmation
        // dialog is ever open.
        if (_exitDialogOpen)
            return;

        _exitDialogOpen = true;
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                var dialog = new Views.ExitConfirmDialog();
                var shouldClose = await dialog.ShowDialog<bool>(this);
                if (shouldClose)
                {
                    _exitConfirmed = true;
                    Close();
                }
            }
            finally
            {
                // Reset even if the dialog throws, otherwise later close attempts would be blocked
                // for good.
                _exitDialogOpen = false;
            }
        });
    }

    /// <summary>Closes the window without the exit confirmation dialog.</summary>
    public void CloseForUpdate()
    {
        _exitConfirmed = true;
        Close();
    }

    public void ShowToast(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Restarting the timer means a new message gets its full 5 seconds even if a previous
        // toast was showing.
        _toastTimer.Stop();
        ToastText.Text = message;

        // Put the card back at its hidden slide offset instantly, so it slides
        // in from there instead of gliding from wherever it was left.
        var slide = ToastCard.RenderTransform as TranslateTransform;
        if (slide is not null)
        {
            // Transitions are removed for the reset so the jump to -40 is instant, then restored
            // so the posted change to 0 animates.
            var transitions = slide.Transitions;
            slide.Transitions = null;
            slide.Y = -40;
            slide.Transitions = transitions;
        }
        ToastCard.Opacity = 0;
        ToastCard.IsVisible = true;
        // Posted at Loaded priority so the card is laid out at opacity 0 and Y -40 first; setting
        // the end values in the same pass would skip the animation.
        Dispatcher.UIThread.Post(() =>
        {
            ToastCard.Opacity = 1;
            if (slide is not null) slide.Y = 0;
        }, DispatcherPriority.Loaded);

        _toastTimer.Start();
    }

    private async void HideToast()
    {
        _toastTimer.Stop();
        ToastCard.Opacity = 0;
        if (ToastCard.RenderTransform is TranslateTransform slide)
            slide.Y = -40;

        // Match the transition so the card is only hidden once it's gone.
        await Task.Delay(300);
        // Only hide if no new toast has raised the opacity during the 300 ms wait; otherwise a
        // fresh message would vanish at once.
        if (ToastCard.Opacity <= 0.01)
            ToastCard.IsVisible = false;
    }

    private async void OpenAbout_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new AboutDialog((DataContext as MainWindowViewModel)?.AppVersionText ?? string.Empty);
        await dialog.ShowDialog(this);
    }

    private void ToggleFullScreen_Click(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as MainWindowViewModel;
        if (vm is null)
            return;

        if (!vm.IsFullScreen)
        {
            // Borderless full screen so the whole screen is covered.
            vm.IsFullScreen = true;
            SystemDecorations = SystemDecorations.None;
            WindowState = WindowState.FullScreen;
        }
        else
        {
            vm.IsFullScreen = false;
            WindowState = WindowState.Normal;
            SystemDecorations = SystemDecorations.Full;
        }
    }

    // Live cursor position in screen coordinates.
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    public void ShowDeckDragGhost(DeckViewModel deck)
    {
        // Any existing ghost and its timer are cleared first so only one ghost and one timer run
        // at a time.
        HideDeckDragGhost();
        if (DragGhostLayerControl is null)
            return;

        _deckGhost = new DeckDragGhost { DataContext = deck };
        DragGhostLayerControl.Children.Add(_deckGhost);

        // Follow the OS cursor directly via a ~60 Hz timer.
        _deckGhostTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(16),   // ~60Hz
            DispatcherPriority.Input,
            (_, _) => FollowDeckDragGhost());
        _deckGhostTimer.Start();

        // Position once right away so the ghost doesn't flash at the canvas origin before the
        // first tick.
        FollowDeckDragGhost();
    }

    public void HideDeckDragGhost()
    {
        _deckGhostTimer?.Stop();
        _deckGhostTimer = null;

        if (_deckGhost is not null && DragGhostLayerControl is not null)
            DragGhostLayerControl.Children.Remove(_deckGhost);
        _deckGhost = null;
    }

    private void FollowDeckDragGhost()
    {
        // Cursor tracking uses the Win32 call, so on other systems the ghost stays where it was
        // placed.
        if (_deckGhost is null || !OperatingSystem.IsWindows() || !GetCursorPos(out var nativePoint))
            return;

        // GetCursorPos gives screen pixels; PointToClient turns them into window coordinates for
        // the canvas.
        var p = this.PointToClient(new PixelPoint(nativePoint.X, nativePoint.Y));
        // Fixed offsets place the ghost so the cursor sits 104 to the right of and 30 below its
        // top-left corner.
        Canvas.SetLeft(_deckGhost, p.X - 104);
        Canvas.SetTop(_deckGhost, p.Y - 30);
    }

    Canvas? IDragGhostHost.DragGhostLayer => DragGhostLayerControl;

    public Canvas? GhostLayer => DragGhostLayerControl;

    public Rect? GetDeckCardBounds(int deckIndex)
    {
        if (DragGhostLayerControl is null)
            return null;

        // Only a visible card with the matching deck index and a laid-out "cover" button counts;
        // the first such card wins, and null means none was found.
        foreach (var card in this.GetVisualDescendants().OfType<DeckCard>())
        {
            if (card.DataContext is not DeckViewModel deck || deck.Index != deckIndex || !card.IsEffectivelyVisible)
                continue;

            var button = card.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(button => button.Classes.Contains("cover") && button.IsEffectivelyVisible && button.Bounds.Width > 0);
            if (button is null)
                continue;

            var point = button.TranslatePoint(new Point(0, 0), DragGhostLayerControl);
            if (point is not null)
                return new Rect(point.Value, button.Bounds.Size);
        }

        return null;
    }

    public Rect? GetAutoPlayPanelBounds()
    {
        if (DragGhostLayerControl is null || AutoPlayPanelControl is null || !AutoPlayPanelControl.IsEffectivelyVisible || AutoPlayPanelControl.Bounds.Width <= 0)
            return null;

        var point = AutoPlayPanelControl.TranslatePoint(new Point(0, 0), DragGhostLayerControl);
        if (point is null)
            return null;

        return new Rect(point.Value, AutoPlayPanelControl.Bounds.Size);
    }

    public void ScrollAutoPlayTracksToEnd()
    {
        AutoPlayPanelControl?.ScrollTracksToEnd();
    }

    public async Task WaitForAutoPlayScrollAsync(TimeSpan timeout)
    {
        if (AutoPlayPanelControl is null)
            return;

        var stopwatch = Stopwatch.StartNew();
        var last = AutoPlayPanelControl.TrackScrollOffsetY;
        var stableFrames = 0;
        while (stopwatch.Elapsed < timeout)
        {
            await Task.Delay(16);
            var current = AutoPlayPanelControl.TrackScrollOffsetY;
            // Scrolling counts as finished after 3 checks in a row, about 16 ms apart, with under
            // half a pixel of movement. If it never settles, the method simply returns at the
            // timeout.
            if (Math.Abs(current - last) < 0.5)
            {
                if (++stableFrames >= 3)
                    return;
            }
            else
            {
                stableFrames = 0;
            }
            last = current;
        }
    }

    public Rect? GetAutoPlayLastRowBounds()
    {
        return DragGhostLayerControl is null ? null : AutoPlayPanelControl?.GetLastTrackRowBounds(DragGhostLayerControl);
    }

    public Rect? GetAutoPlayListBounds()
    {
        if (DragGhostLayerControl is null || AutoPlayPanelControl is null)
            return null;
        return AutoPlayPanelControl.GetTrackListBounds(DragGhostLayerControl);
    }

    public async Task WaitForAutoPlayPanelAsync(TimeSpan timeout)
    {
        // Wait until the playlist's list is laid out and its bounds are stable for a
        // few frames. The list's bounds are non-zero only once layout has measured it.
        var stopwatch = Stopwatch.StartNew();
        Rect? last = null;
        var stableFrames = 0;
        while (stopwatch.Elapsed < timeout)
        {
            var bounds = GetAutoPlayListBounds();
            // Bounds with width 1 or less mean the list hasn't been measured yet; those checks
            // neither count as stable nor reset the last value.
            if (bounds is { Width: > 1 })
            {
                if (last is { } lastBounds
                    && Math.Abs(lastBounds.X - bounds.Value.X) < 0.5
                    && Math.Abs(lastBounds.Y - bounds.Value.Y) < 0.5)
                {
                    stableFrames++;
                    if (stableFrames >= 3)
                        return;
                }
                else
                {
                    stableFrames = 0;
                }
                last = bounds;
            }

            await Task.Delay(16);
        }
    }

    /// <summary>
    /// Unsubscribe from the old view model before taking the new one, so a swapped DataContext
    /// doesn't leave a handler that keeps the old one alive.
    /// </summary>
    private void AttachViewModel()
    {
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

        _viewModel = DataContext as MainWindowViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            Dispatcher.UIThread.Post(ApplyLayoutHeights, DispatcherPriority.Loaded);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.IsPlayerAreaCollapsed))
        {
            // Set the flag now, before the posted animation starts, so any layout pass queued in
            // between is ignored by ApplyLayoutHeights instead of jumping the row to its end
            // height.
            _playerAreaAnimating = true;
            Dispatcher.UIThread.Post(AnimatePlayerArea, DispatcherPriority.Loaded);
        }
        else if (e.PropertyName is nameof(MainWindowViewModel.IsTwoTrack) or nameof(MainWindowViewModel.PlayerAreaHeight))
        {
            Dispatcher.UIThread.Post(ApplyLayoutHeights, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Early return while animating: SizeChanged and LayoutUpdated fire on every frame of the
    /// collapse animation, and without this guard they would snap row 2 back to its final height
    /// mid-slide.
    /// </summary>
    private void ApplyLayoutHeights()
    {
        if (_viewModel is null || _playerAreaAnimating)
            return;

        var isTwoTrack = _viewModel.IsTwoTrack;
        PlayerGroupControl.Height = 318;
        TwoTrackGroupControl.Height = 178;

        // These heights must stay in step with AnimatePlayerArea, which uses the same 178/318
        // values.
        var expandedHeight = isTwoTrack ? 178d : 318;
        var currentHeight = _viewModel.IsPlayerAreaCollapsed ? 0d : expandedHeight;

        RootGrid.RowDefinitions[2].Height = new GridLength(currentHeight);
        RootGrid.RowDefinitions[3].Height = new GridLength(42);

        ApplyPlayerAreaOffset(expandedHeight, currentHeight);
    }

    /// <summary>
    /// The content keeps its full expanded height and is pushed down by the part of the row that is
    /// hidden, so it slides out of view rather than being squashed. Example: expanded 318, current
    /// 100 gives Y = 218.
    /// </summary>
    private void ApplyPlayerAreaOffset(double expandedHeight, double currentHeight)
    {
        var offset = expandedHeight - currentHeight;
        var transform = PlayerAreaContent.RenderTransform as TranslateTransform;
        if (transform is null)
        {
            transform = new TranslateTransform();
            PlayerAreaContent.RenderTransform = transform;
        }

        transform.Y = offset;
    }

    private void AnimatePlayerArea()
    {
        if (_viewModel is null)
            return;

        // Expanded height must match ApplyLayoutHeights: 178 for two-track, 318 otherwise.
        var isTwoTrack = _viewModel.IsTwoTrack;
        var expandedHeight = isTwoTrack ? 178d : 318;
        var isCollapsed = _viewModel.IsPlayerAreaCollapsed;
        var toHeight = isCollapsed ? 0d : expandedHeight;
        var fromHeight = isCollapsed ? expandedHeight : 0d;

        _playerAreaExpandedHeight = expandedHeight;
        _playerAreaAnimFrom = fromHeight;
        _playerAreaAnimTo = toHeight;
        _playerAreaAnimStart = DateTime.UtcNow;
        _playerAreaAnimating = true;

        _playerAreaTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // Remove before adding so the shared timer never holds the handler twice when a collapse
        // toggles again mid-animation; the new run restarts from the full from/to heights.
        _playerAreaTimer.Tick -= OnPlayerAreaTick;
        _playerAreaTimer.Tick += OnPlayerAreaTick;
        _playerAreaTimer.Start();
    }

    private void OnPlayerAreaTick(object? sender, EventArgs e)
    {
        // Wall-clock timing keeps the 260 ms duration even if ticks arrive late; t is clamped so a
        // late tick never overshoots.
        var elapsed = (DateTime.UtcNow - _playerAreaAnimStart).TotalMilliseconds;
        var t = Math.Clamp(elapsed / 260.0, 0, 1);
        // Ease-out cubic: fast at first, settling at the end. At t = 0.5 the eased value is 1 -
        // 0.125 = 0.875, so 87.5% of the height change is already done.
        var eased = 1 - Math.Pow(1 - t, 3);
        var currentHeight = Math.Max(0, _playerAreaAnimFrom + (_playerAreaAnimTo - _playerAreaAnimFrom) * eased);

        RootGrid.RowDefinitions[2].Height = new GridLength(currentHeight);
        ApplyPlayerAreaOffset(_playerAreaExpandedHeight, currentHeight);

        if (t < 1)
            return;

        // Last frame: write the exact target height and offset so rounding in the eased value
        // leaves no gap, then clear the flag so normal layout updates apply again.
        _playerAreaTimer?.Stop();
        RootGrid.RowDefinitions[2].Height = new GridLength(_playerAreaAnimTo);
        ApplyPlayerAreaOffset(_playerAreaExpandedHeight, _playerAreaAnimTo);
        _playerAreaAnimating = false;
    }

    public async Task<string?> PickAudioFileAsync()
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Load audio into deck",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Audio (WAV / MP3 / AIFF)")
                {
                    Patterns = ["*.wav", "*.mp3", "*.aiff", "*.aif"]
                }
            }
        };

        var results = await ShowFilePickerAsync(options);
        // TryGetLocalPath can return null for items with no local file path; callers get null
        // then, the same as for a cancelled picker.
        return results.Count > 0 ? results[0].TryGetLocalPath() : null;
    }

    public async Task<IReadOnlyList<string>> PickAudioFilesAsync()
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Add songs to playlist",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Audio (WAV / MP3 / AIFF)")
                {
                    Patterns = ["*.wav", "*.mp3", "*.aiff", "*.aif"]
                }
            }
        };

        var results = await ShowFilePickerAsync(options);
        // Items with no local path are dropped, so the list may be shorter than the selection or
        // empty.
        return results
            .Select(file => file.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToList();
    }

    public async Task<string?> PickXmlFileAsync()
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Import iTunes XML library",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("iTunes library XML") { Patterns = ["*.xml"] } }
        };

        var results = await ShowFilePickerAsync(options);
        return results.Count > 0 ? results[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickLyricsFileAsync()
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Load lyrics",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Lyrics (.lrc)") { Patterns = ["*.lrc"] } }
        };

        var results = await ShowFilePickerAsync(options);
        return results.Count > 0 ? results[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickFolderAsync()
    {
        var options = new FolderPickerOpenOptions
        {
            Title = "Add music folder",
            AllowMultiple = false
        };

        var results = await ShowFolderPickerAsync(options);
        return results.Count > 0 ? results[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickImageFileAsync()
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Choose playlist cover",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images")
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"]
                }
            }
        };

        var results = await ShowFilePickerAsync(options);
        return results.Count > 0 ? results[0].TryGetLocalPath() : null;
    }
}
