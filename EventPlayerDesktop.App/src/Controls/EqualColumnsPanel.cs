using Avalonia;
using Avalonia.Controls;

namespace EventPlayerDesktop.App.Controls;

/// <summary>Lays children out in rows of Columns equal-width cells; each row is as tall as its tallest child.</summary>
public class EqualColumnsPanel : Panel
{
    public static readonly StyledProperty<int> ColumnsProperty =
        AvaloniaProperty.Register<EqualColumnsPanel, int>(nameof(Columns), 1);

    static EqualColumnsPanel() => AffectsMeasure<EqualColumnsPanel>(ColumnsProperty);

    public int Columns { get => GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = Math.Max(1, Columns);
        var cellWidth = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity : availableSize.Width / columns;
        double height = 0, rowHeight = 0, widest = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Size(cellWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            widest = Math.Max(widest, Children[i].DesiredSize.Width);
            if (i % columns == columns - 1 || i == Children.Count - 1)
            {
                height += rowHeight;
                rowHeight = 0;
            }
        }
        return new Size(double.IsInfinity(cellWidth) ? widest * columns : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = Math.Max(1, Columns);
        var cellWidth = finalSize.Width / columns;
        double y = 0;
        for (var row = 0; row * columns < Children.Count; row++)
        {
            var rowChildren = Children.Skip(row * columns).Take(columns).ToList();
            var rowHeight = rowChildren.Max(c => c.DesiredSize.Height);
            for (var i = 0; i < rowChildren.Count; i++)
                rowChildren[i].Arrange(new Rect(i * cellWidth, y, cellWidth, rowHeight));
            y += rowHeight;
        }
        return finalSize;
    }
}
