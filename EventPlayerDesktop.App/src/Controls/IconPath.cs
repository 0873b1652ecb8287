using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EventPlayerDesktop.App.Controls;

/// <summary>A vector icon: one geometry stretched into the control and filled with Fill.</summary>
public class IconPath : Control
{
    public static readonly StyledProperty<Geometry?> DataProperty =
        AvaloniaProperty.Register<IconPath, Geometry?>(nameof(Data));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<IconPath, IBrush?>(nameof(Fill));

    static IconPath() => AffectsRender<IconPath>(DataProperty, FillProperty);

    public Geometry? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }

    public override void Render(DrawingContext context) => IconDrawing.Draw(context, Bounds.Size, Fill, Data);
}

/// <summary>An icon made of up to five geometries drawn in one box with one fill.</summary>
public class MultiPathIcon : Control
{
    public static readonly StyledProperty<Geometry?> Path1Property = AvaloniaProperty.Register<MultiPathIcon, Geometry?>(nameof(Path1));
    public static readonly StyledProperty<Geometry?> Path2Property = AvaloniaProperty.Register<MultiPathIcon, Geometry?>(nameof(Path2));
    public static readonly StyledProperty<Geometry?> Path3Property = AvaloniaProperty.Register<MultiPathIcon, Geometry?>(nameof(Path3));
    public static readonly StyledProperty<Geometry?> Path4Property = AvaloniaProperty.Register<MultiPathIcon, Geometry?>(nameof(Path4));
    public static readonly StyledProperty<Geometry?> Path5Property = AvaloniaProperty.Register<MultiPathIcon, Geometry?>(nameof(Path5));
    public static readonly StyledProperty<IBrush?> FillProperty = AvaloniaProperty.Register<MultiPathIcon, IBrush?>(nameof(Fill));

    static MultiPathIcon() => AffectsRender<MultiPathIcon>(Path1Property, Path2Property, Path3Property, Path4Property, Path5Property, FillProperty);

    public Geometry? Path1 { get => GetValue(Path1Property); set => SetValue(Path1Property, value); }
    public Geometry? Path2 { get => GetValue(Path2Property); set => SetValue(Path2Property, value); }
    public Geometry? Path3 { get => GetValue(Path3Property); set => SetValue(Path3Property, value); }
    public Geometry? Path4 { get => GetValue(Path4Property); set => SetValue(Path4Property, value); }
    public Geometry? Path5 { get => GetValue(Path5Property); set => SetValue(Path5Property, value); }
    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }

    public override void Render(DrawingContext context)
        => IconDrawing.Draw(context, Bounds.Size, Fill, Path1, Path2, Path3, Path4, Path5);
}

internal static class IconDrawing
{
    /// <summary>
    /// Icons are drawn on a 24×24 grid, or a 1024×1024 one when the geometry reaches past 24, scaled
    /// uniformly into the control.
    /// </summary>
    public static void Draw(DrawingContext context, Size size, IBrush? fill, params Geometry?[] paths)
    {
        if (fill is null || size.Width <= 0 || size.Height <= 0)
            return;
        var grid = paths.Any(p => p is not null && (p.Bounds.Right > 24.5 || p.Bounds.Bottom > 24.5)) ? 1024d : 24d;
        var scale = Math.Min(size.Width, size.Height) / grid;
        var offset = new Vector((size.Width - grid * scale) / 2, (size.Height - grid * scale) / 2);
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offset)))
        {
            foreach (var path in paths)
                if (path is not null)
                    context.DrawGeometry(fill, null, path);
        }
    }
}
