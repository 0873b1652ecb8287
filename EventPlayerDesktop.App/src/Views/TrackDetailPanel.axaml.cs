/*
 * Drives a track detail panel: it loads the track to a deck or adds it to auto-play with a
 * cover-flight animation, expands and collapses a lyrics area, and keeps the header actions lined
 * up with the scroll bar. Import clicks share `_importAnimating`, so while one flight runs,
 * further clicks are ignored. Each import shrinks the panel into its cover and flies the cover to
 * a target in the main window. It then resets the panel's look and raises the view model's
 * request. Lyrics use `_expanded` and `_animating`, plus a timer that exists only while the area
 * is open.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.App.Views;

public partial class TrackDetailPanel : UserControl {
    private const int AnimationMs = 220;
    private bool _expanded;
    private bool _animating;
    /// <summary>
    /// True while an import animation runs; both click handlers return early, so flights cannot
    /// overlap.
    /// </summary>
    private bool _importAnimating;
    private DispatcherTimer? _lyricTicker;

    public TrackDetailPanel() {
        InitializeComponent();

        // LayoutUpdated runs after every layout pass, so the header follows the scroll bar as it
        // appears, disappears or resizes.
        DetailScroll.LayoutUpdated += (_, _) => SyncCloseWithScrollBar();
    }

    private async void LoadToDeck_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TrackDetailViewModel detail || _importAnimating) {
            return;
        }

        // A Tag of "1" targets deck 1; a missing or non-numeric Tag falls back to deck 0.
        var index = int.TryParse((sender as Button)?.Tag as string, out var parsed) ? parsed : 0;
        // When the player cannot take the track, the request is raised at once with no animation.
        if (!detail.CanLoadToPlayer) {
            detail.LoadToPlayerRequested?.Invoke(detail.FilePath, index);
            return;
        }

        await RunFlyImportAsync(
            main => main.GetDeckCardBounds(index),
            () => detail.LoadToPlayerRequested?.Invoke(detail.FilePath, index));
    }

    private async void AddToAutoPlay_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TrackDetailViewModel detail || _importAnimating) {
            return;
        }

        var top = TopLevel.GetTopLevel(this);
        // Without a MainWindow there is no ghost layer or auto-play panel to animate against, so
        // the requests are raised directly.
        if (top is not MainWindow main) {
            detail.OpenAutoPlayRequested?.Invoke();
            detail.AddToAutoPlayRequested?.Invoke();
            detail.CloseRequested?.Invoke();
            return;
        }

        // Collapse into the cover before navigating, then fly in the new list slot.
        _importAnimating = true;
        try {
            await CollapseToCoverAsync();
            detail.OpenAutoPlayRequested?.Invoke();

            // Each wait has a timeout, so the sequence continues even if the panel or scroll never
            // settles.
            await main.WaitForAutoPlayPanelAsync(TimeSpan.FromMilliseconds(700));
            main.ScrollAutoPlayTracksToEnd();
            await main.WaitForAutoPlayScrollAsync(TimeSpan.FromMilliseconds(450));

            // Targets fall back from the last row, to the whole list, to the panel.
            var target = main.GetAutoPlayLastRowBounds() ?? main.GetAutoPlayListBounds() ?? main.GetAutoPlayPanelBounds();
            var source = GetCoverBounds(main);

            if (source is not null && target is not null) {
                await main.FlyCoverAsync(
                    detail.Cover,
                    source.Value,
                    target.Value,
                    TimeSpan.FromMilliseconds(420));
            }

            detail.AddToAutoPlayRequested?.Invoke();
            // Scrolling again after the add brings the appended row into view.
            main.ScrollAutoPlayTracksToEnd();
        }
        finally {
            ResetAfterImportAnimation();
            _importAnimating = false;
        }

        // This sits outside the finally block, so the panel closes only when the sequence
        // completes without throwing.
        detail.CloseRequested?.Invoke();
    }

    private async Task RunFlyImportAsync(Func<MainWindow, Rect?> resolveTarget, Action complete)
    {
        if (DataContext is not TrackDetailViewModel detail) {
            return;
        }

        var top = TopLevel.GetTopLevel(this);
        if (top is not MainWindow main) {
            complete();
            return;
        }

        // Both rectangles are read before any transform is applied, so the source is the cover's
        // untouched position.
        var target = resolveTarget(main);
        var source = GetCoverBounds(main);
        _importAnimating = true;

        try {
            if (target is not null && source is not null) {
                await main.FlyCoverAsync(
                    detail.Cover,
                    source.Value,
                    target.Value,
                    TimeSpan.FromMilliseconds(420),
                    onReach: CollapseToCoverAsync);
            } else {
                await CollapseToCoverAsync();
            }
        }
        finally {
            ResetAfterImportAnimation();
            _importAnimating = false;
        }

        // This runs after the panel is reset, so the request sees a normal, hit-testable panel.
        complete();
    }

    private Rect? GetCoverBounds(MainWindow main)
    {
        // A zero width means the cover has not been laid out; returning null makes callers skip
        // the flight.
        if (main.GhostLayer is null || CoverBorder.Bounds.Width <= 0) {
            return null;
        }

        // The point is mapped into GhostLayer coordinates, so source and target share the space
        // the flight is drawn in.
        var origin = CoverBorder.TranslatePoint(new Point(0, 0), main.GhostLayer);
        if (origin is null) {
            return null;
        }

        return new Rect(origin.Value, CoverBorder.Bounds.Size);
    }

    private async Task CollapseToCoverAsync()
    {
        // Falls back to 440×600 if the panel has not been measured.
        var width = Bounds.Width > 0 ? Bounds.Width : 440;
        var height = Bounds.Height > 0 ? Bounds.Height : 600;
        var cover = CoverBorder.TranslatePoint(new Point(CoverBorder.Bounds.Width / 2, CoverBorder.Bounds.Height / 2), this)
            ?? new Point(width / 2, height / 2);
        // For example, a cover centre at (220,150) in a 440×600 panel gives an origin of
        // (0.5,0.25), so the panel shrinks toward the cover.
        RenderTransformOrigin = new RelativePoint(
            Math.Clamp(cover.X / width, 0, 1),
            Math.Clamp(cover.Y / height, 0, 1),
            RelativeUnit.Relative);

        var transform = new ScaleTransform(1, 1);
        RenderTransform = transform;
        // Input is blocked while collapsing; ResetAfterImportAnimation restores it.
        IsHitTestVisible = false;
        var elapsed = Stopwatch.StartNew();

        while (true) {
            // Progress is based on elapsed time, so slow frames do not stretch the 160 ms. At 80
            // ms, eased is 0.25, giving a scale of 0.8875 and an opacity of 0.75; the end state is
            // a scale of 0.55 and an opacity of 0.
            var progress = Math.Clamp(elapsed.Elapsed.TotalMilliseconds / 160d, 0d, 1d);
            var eased = progress * progress;
            transform.ScaleX = 1 - 0.45 * eased;
            transform.ScaleY = 1 - 0.45 * eased;
            Opacity = 1 - eased;

            if (progress >= 1) {
                break;
            }

            await Task.Delay(8);
        }
    }

    private void ResetAfterImportAnimation()
    {
        RenderTransform = null;
        Opacity = 1;
        IsHitTestVisible = true;
    }

    private void SyncCloseWithScrollBar()
    {
        var scrollBarWidth = DetailScroll.GetVisualDescendants()
            .OfType<ScrollBar>()
            .FirstOrDefault(b => b.Orientation == Orientation.Vertical && b.IsVisible)?
            .Bounds.Width ?? 0;
        // A 12 px scroll bar gives a right margin of 5; with no visible bar the margin is -7.
        var marginRight = scrollBarWidth - 7;
        var margin = new Thickness(0, 0, marginRight, 0);

        // Writing the margin only when it changes avoids setting off another layout pass from
        // inside LayoutUpdated.
        if (HeaderActions.Margin != margin) {
            HeaderActions.Margin = margin;
        }
    }

    private async void LyricsToggle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses during an animation are ignored, so _expanded cannot flip while the height is
        // moving.
        if (_animating) return;
        _expanded = !_expanded;
        _animating = true;
        try {
            if (_expanded) {
                // Lyrics are loaded before the area opens, so content is present as it grows.
                LoadLyricsForDetailTrack();
                StartLyricTicker();
            }
            else {
                StopLyricTicker();
            }
            await AnimateLyricsAreaAsync(_expanded);
        }
        finally {
            _animating = false;
        }
    }

    private LyricsViewModel? ResolveLyrics()
    {
        // Lyrics come from the main window's view model; this is null when the panel is not hosted
        // there.
        var main = TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel;
        return main?.Lyrics;
    }

    private void LoadLyricsForDetailTrack()
    {
        var lyrics = ResolveLyrics();
        if (lyrics is null || DataContext is not TrackDetailViewModel detail) return;

        // Uses position 0 when there is no preview deck.
        var position = detail.PreviewDeck?.PositionSeconds ?? 0;
        lyrics.Refresh(position, detail.Title, detail.Artist, detail.Cover);
    }

    private void StartLyricTicker()
    {
        // Stopping first ensures only one timer ever ticks.
        StopLyricTicker();
        _lyricTicker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _lyricTicker.Tick += (_, _) =>
        {
            if (DataContext is not TrackDetailViewModel detail) return;
            ResolveLyrics()?.UpdatePosition(detail.PreviewDeck?.PositionSeconds ?? 0);
        };
        _lyricTicker.Start();
    }

    private void StopLyricTicker()
    {
        _lyricTicker?.Stop();
        _lyricTicker = null;
    }

    private async Task AnimateLyricsAreaAsync(bool expand)
    {
        var panelHeight = Bounds.Height > 0 ? Bounds.Height : 600;
        // A 600 px panel gives 420; a 150 px panel gives 105, which is raised to the 120 minimum.
        var target = expand ? Math.Max(120, panelHeight * 0.70) : 0;
        // An unset (NaN) height counts as 0.
        var start = !double.IsNaN(LyricsHost.Height) ? LyricsHost.Height : 0;

        if (expand) {
            LyricsHost.IsVisible = true;
            LyricsHost.Opacity = 1;
        }

        const int frames = 13;
        // The angles read _expanded, which the toggle has already flipped, so they match `expand`.
        var startAngle = _expanded ? 0 : 180;
        var endAngle = _expanded ? 180 : 0;

        // 13 frames of about 16 ms each run for roughly 210 ms with a cubic ease-out. The first
        // frame (t≈0.077) already covers about 21% of the distance.
        for (var i = 1; i <= frames; i++) {
            var t = (double)i / frames;
            var eased = 1 - Math.Pow(1 - t, 3);
            LyricsHost.Height = start + (target - start) * eased;
            if (LyricsChevron.RenderTransform is RotateTransform r) {
                r.Angle = startAngle + (endAngle - startAngle) * eased;
            }
            await Task.Delay(16);
        }

        // Snaps to the exact target in case the eased steps fall short.
        LyricsHost.Height = target;
        if (!expand) {
            LyricsHost.Opacity = 0;
            LyricsHost.IsVisible = false;
        }

        if (LyricsChevron.RenderTransform is RotateTransform final) {
            final.Angle = endAngle;
        }
    }
}
