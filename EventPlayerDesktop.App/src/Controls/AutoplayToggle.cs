using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace EventPlayerDesktop.App.Controls;

/// <summary>
/// The deck's "play after load" switch: a small pill with a play mark, filled with AccentBrush when
/// Active. A click runs Command, which flips the setting in the view model.
/// </summary>
public class AutoplayToggle : Control
{
    public static readonly StyledProperty<bool> ActiveProperty =
        AvaloniaProperty.Register<AutoplayToggle, bool>(nameof(Active));

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<AutoplayToggle, IBrush?>(nameof(AccentBrush));

    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<AutoplayToggle, ICommand?>(nameof(Command));

    static AutoplayToggle() => AffectsRender<AutoplayToggle>(ActiveProperty, AccentBrushProperty);

    public bool Active { get => GetValue(ActiveProperty); set => SetValue(ActiveProperty, value); }
    public IBrush? AccentBrush { get => GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public ICommand? Command { get => GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (Command?.CanExecute(null) == true)
            Command.Execute(null);
        e.Handled = true;
    }

    public override void Render(DrawingContext context)
    {
        var rect = new Rect(Bounds.Size);
        var inactive = this.FindResource("EpRailInactiveBrush") as IBrush ?? Brushes.DimGray;
        var radius = rect.Height / 2;
        context.DrawRectangle(Active ? AccentBrush ?? Brushes.SteelBlue : inactive, null, rect, radius, radius);
        var h = rect.Height * 0.45;
        var left = rect.Center.X - h * 0.4;
        var triangle = new PolylineGeometry(new[]
        {
            new Point(left, rect.Center.Y - h / 2), new Point(left + h * 0.85, rect.Center.Y), new Point(left, rect.Center.Y + h / 2),
        }, true);
        context.DrawGeometry(Active ? Brushes.White : this.FindResource("EpTextMutedBrush") as IBrush ?? Brushes.Gray, null, triangle);
    }
}
