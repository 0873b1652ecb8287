using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EventPlayerDesktop.App.Controls;

/// <summary>A thin rounded bar: the track in a faint copy of Fill, Progress (0..1) in Fill.</summary>
public class LinearProgressBar : Control
{
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<LinearProgressBar, double>(nameof(Progress));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<LinearProgressBar, IBrush?>(nameof(Fill));

    static LinearProgressBar() => AffectsRender<LinearProgressBar>(ProgressProperty, FillProperty);

    public double Progress { get => GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        var radius = size.Height / 2;
        var color = (Fill as ISolidColorBrush)?.Color ?? Colors.Gray;
        context.DrawRectangle(new SolidColorBrush(color, 0.25), null, new Rect(size), radius, radius);
        var width = size.Width * Math.Clamp(double.IsFinite(Progress) ? Progress : 0, 0, 1);
        if (width > 0)
            context.DrawRectangle(Fill, null, new Rect(0, 0, width, size.Height), radius, radius);
    }
}
