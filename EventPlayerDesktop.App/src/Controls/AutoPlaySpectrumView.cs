using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace EventPlayerDesktop.App.Controls;

/// <summary>Spectrum bars (0..1 each) in the accent colour, growing up from the bottom.</summary>
public class AutoPlaySpectrumView : Control
{
    public static readonly StyledProperty<IReadOnlyList<float>?> BandsProperty =
        AvaloniaProperty.Register<AutoPlaySpectrumView, IReadOnlyList<float>?>(nameof(Bands));

    static AutoPlaySpectrumView() => AffectsRender<AutoPlaySpectrumView>(BandsProperty);

    public IReadOnlyList<float>? Bands { get => GetValue(BandsProperty); set => SetValue(BandsProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (Bands is not { Count: > 0 } bands)
            return;
        var brush = this.FindResource("EpAccentBrush") as IBrush ?? Brushes.SteelBlue;
        var slot = Bounds.Width / bands.Count;
        var gap = Math.Min(2, slot * 0.3);
        for (var i = 0; i < bands.Count; i++)
        {
            var height = Math.Max(1, Bounds.Height * Math.Clamp(bands[i], 0f, 1f));
            context.DrawRectangle(brush, null, new Rect(i * slot, Bounds.Height - height, slot - gap, height), 1, 1);
        }
    }
}
