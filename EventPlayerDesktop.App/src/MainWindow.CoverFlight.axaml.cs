/*
 * Animates a cover-art tile flying from one rectangle to another on the drag-ghost canvas layer.
 * FlyCoverAsync forwards to RunFlyingTileGhostAsync. That method places a ghost at the source and
 * awaits the optional callback. It then moves the ghost along an upward arc while shrinking it
 * toward the target size, fades it out and removes it. The outer ghost carries the translation,
 * and the inner tile carries the scale around its own centre.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace EventPlayerDesktop.App;

public partial class MainWindow : Window, Views.IDragGhostHost
{
    public Task FlyCoverAsync(Bitmap? cover, Rect from, Rect to, TimeSpan duration, Func<Task>? onReach = null)
        => RunFlyingTileGhostAsync(from, cover, onReach, to, duration);

    private async Task RunFlyingTileGhostAsync(
        Rect from,
        Bitmap? cover,
        Func<Task>? beforeFlight,
        Rect to,
        TimeSpan duration)
    {
        // Without the layer nothing is shown and the callback is not invoked.
        if (DragGhostLayerControl is null) return;

        var accent = this.FindResource("EpSurfaceRaisedBrush") as IBrush;
        // The tile is square and is sized from the source width only.
        double tile = from.Width;
        var tileVisual = new Border
        {
            Width = tile,
            Height = tile,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Background = accent ?? Brushes.Transparent,
            Child = cover is not null ? new Image { Source = cover, Stretch = Avalonia.Media.Stretch.UniformToFill } : null,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RenderTransform = new ScaleTransform(1, 1)
        };
        var translate = new TranslateTransform();
        var ghost = new Border
        {
            Width = tile,
            Height = tile,
            IsHitTestVisible = false,
            RenderTransform = translate,
            Child = tileVisual
        };
        Canvas.SetLeft(ghost, from.X);
        Canvas.SetTop(ghost, from.Y);
        DragGhostLayerControl.Children.Add(ghost);

        try
        {
            if (beforeFlight is not null)
            {
                await beforeFlight();
            }

            double startX = from.X + tile / 2.0;
            double startY = from.Y + tile / 2.0;
            double dx = (to.X + to.Width / 2.0) - startX;
            double dy = (to.Y + to.Height / 2.0) - startY;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            // Arc height is 30% of the straight-line distance, kept within 60–240; a 500-unit
            // flight peaks 150 units above the line at its midpoint.
            double arc = Math.Clamp(distance * 0.3, 60, 240);
            // The end size is the smaller of the target width and the tile, but not below 40
            // unless the tile itself is smaller; a 100 tile into a 30-wide target ends at 40, a
            // scale of 0.4.
            double endTileSizeClamp = Math.Clamp(Math.Min(to.Width, tile), Math.Min(40, tile), tile);

            var scale = (ScaleTransform)tileVisual.RenderTransform!;
            var sw = Stopwatch.StartNew();
            // The 1 ms floor avoids dividing by zero for a zero duration.
            double durationMs = Math.Max(1, duration.TotalMilliseconds);

            while (true)
            {
                double t = Math.Clamp(sw.Elapsed.TotalMilliseconds / durationMs, 0, 1);
                // Movement and scaling finish at 90% of the duration; the last 10% only fades the
                // opacity from 1 to 0.
                double inX = Math.Min(1.0, t / 0.9);

                double currentX = startX + dx * inX;
                double currentY = startY + dy * inX - 4.0 * inX * (1.0 - inX) * arc;

                translate.X = currentX - startX;
                translate.Y = currentY - startY;

                double scaleValue = (tile + (endTileSizeClamp - tile) * inX) / tile;
                scale.ScaleX = scaleValue;
                scale.ScaleY = scaleValue;

                ghost.Opacity = t < 0.9 ? 1.0 : Math.Max(0.0, 1.0 - (t - 0.9) / 0.1);

                if (t >= 1.0) break;
                await Task.Delay(8);
            }
        }
        finally
        {
            // This runs even if the callback throws, so the ghost does not stay on the layer.
            DragGhostLayerControl.Children.Remove(ghost);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
