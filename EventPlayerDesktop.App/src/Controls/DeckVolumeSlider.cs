using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using EventPlayerDesktop.App.Theme;

namespace EventPlayerDesktop.App.Controls;

/// <summary>
/// A vertical fader for a deck's 0..1 Volume, filled in the deck colour of SlotIndex; pressing or
/// dragging sets the level at the pointer.
/// </summary>
public class DeckVolumeSlider : Control
{
    public static readonly StyledProperty<double> VolumeProperty =
        AvaloniaProperty.Register<DeckVolumeSlider, double>(nameof(Volume), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<int> SlotIndexProperty =
        AvaloniaProperty.Register<DeckVolumeSlider, int>(nameof(SlotIndex));

    private bool _dragging;

    static DeckVolumeSlider() => AffectsRender<DeckVolumeSlider>(VolumeProperty, SlotIndexProperty);

    public double Volume { get => GetValue(VolumeProperty); set => SetValue(VolumeProperty, value); }
    public int SlotIndex { get => GetValue(SlotIndexProperty); set => SetValue(SlotIndexProperty, value); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _dragging = true;
        e.Pointer.Capture(this);
        SetFromPointer(e);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging)
            SetFromPointer(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
        e.Pointer.Capture(null);
    }

    private void SetFromPointer(PointerEventArgs e)
    {
        if (Bounds.Height > 0)
            Volume = Math.Clamp(1 - e.GetPosition(this).Y / Bounds.Height, 0, 1);
    }

    public override void Render(DrawingContext context)
    {
        var width = Math.Min(Bounds.Width, 8);
        var x = (Bounds.Width - width) / 2;
        var rail = this.FindResource("EpRailInactiveBrush") as IBrush ?? Brushes.DimGray;
        context.DrawRectangle(rail, null, new Rect(x, 0, width, Bounds.Height), width / 2, width / 2);
        var level = Bounds.Height * Math.Clamp(Volume, 0, 1);
        context.DrawRectangle(new SolidColorBrush(DeckPalette.ForIndex(SlotIndex)), null,
            new Rect(x, Bounds.Height - level, width, level), width / 2, width / 2);
    }
}
