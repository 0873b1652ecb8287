using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace EventPlayerDesktop.App.Controls;

/// <summary>
/// A rotary knob for a 0..1 Value. Dragging up turns it up (150 px for the full range); a
/// double-click resets a tone knob to its flat centre, 0.5. Tone knobs draw their arc from the
/// centre, level knobs from the minimum.
/// </summary>
public class Knob : Control
{
    private const double SweepDegrees = 270;
    private const double DragPixelsForFullRange = 150;

    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<Knob, double>(nameof(Value), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<bool> IsToneProperty =
        AvaloniaProperty.Register<Knob, bool>(nameof(IsTone));

    private Point? _dragStart;
    private double _dragStartValue;

    static Knob()
    {
        AffectsRender<Knob>(ValueProperty, IsToneProperty);
        FocusableProperty.OverrideDefaultValue<Knob>(true);
    }

    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, Math.Clamp(value, 0, 1)); }
    public bool IsTone { get => GetValue(IsToneProperty); set => SetValue(IsToneProperty, value); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.ClickCount == 2 && IsTone)
        {
            Value = 0.5;
        }
        else
        {
            _dragStart = e.GetPosition(this);
            _dragStartValue = Value;
            e.Pointer.Capture(this);
        }
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragStart is not { } start)
            return;
        Value = _dragStartValue + (start.Y - e.GetPosition(this).Y) / DragPixelsForFullRange;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragStart = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        Value += e.Delta.Y * 0.02;
        e.Handled = true;
    }

    public override void Render(DrawingContext context)
    {
        var size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 4)
            return;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var radius = size / 2 - 2;
        var accent = this.FindResource("EpAccentBrush") as IBrush ?? Brushes.SteelBlue;
        var track = this.FindResource("EpBorderBrush") as IBrush ?? Brushes.Gray;
        var face = this.FindResource("EpSurfaceRaisedBrush") as IBrush ?? Brushes.DimGray;

        context.DrawEllipse(face, null, center, radius - 3, radius - 3);
        DrawArc(context, new Pen(track, 2.5), center, radius, 0, 1);
        var from = IsTone ? 0.5 : 0;
        DrawArc(context, new Pen(accent, 2.5), center, radius, Math.Min(from, Value), Math.Max(from, Value));
        var angle = AngleFor(Value);
        var tip = center + new Vector(Math.Cos(angle), Math.Sin(angle)) * (radius - 5);
        context.DrawLine(new Pen(accent, 2, lineCap: PenLineCap.Round), center, tip);
    }

    /// <summary>0 sits at 7:30 and 1 at 4:30, sweeping clockwise through 12 o'clock.</summary>
    private static double AngleFor(double value) => (135 + SweepDegrees * Math.Clamp(value, 0, 1)) * Math.PI / 180;

    private static void DrawArc(DrawingContext context, IPen pen, Point center, double radius, double from, double to)
    {
        if (to - from < 0.001)
            return;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            var start = AngleFor(from);
            var end = AngleFor(to);
            ctx.BeginFigure(center + new Vector(Math.Cos(start), Math.Sin(start)) * radius, false);
            ctx.ArcTo(center + new Vector(Math.Cos(end), Math.Sin(end)) * radius, new Size(radius, radius), 0,
                (to - from) * SweepDegrees > 180, SweepDirection.Clockwise);
            ctx.EndFigure(false);
        }
        context.DrawGeometry(null, pen, geometry);
    }
}
