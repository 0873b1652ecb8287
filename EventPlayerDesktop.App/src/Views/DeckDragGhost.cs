using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace EventPlayerDesktop.App.Views;

/// <summary>
/// The translucent card that follows the pointer while a deck's track is dragged: the deck's
/// cover and title on its colour. Its data context is the dragged <see cref="ViewModels.DeckViewModel"/>.
/// </summary>
public class DeckDragGhost : Border
{
    public DeckDragGhost()
    {
        Width = 208;
        Height = 60;
        CornerRadius = new CornerRadius(10);
        Opacity = 0.85;
        IsHitTestVisible = false;
        Padding = new Thickness(8);
        this.Bind(BackgroundProperty, new Binding("AccentBrush"));
        var cover = new Image { Width = 44, Height = 44, Stretch = Stretch.UniformToFill };
        cover.Bind(Image.SourceProperty, new Binding("Cover"));
        var title = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 0, 0, 0),
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        var row = new DockPanel();
        DockPanel.SetDock(cover, Dock.Left);
        row.Children.Add(cover);
        row.Children.Add(title);
        Child = row;
    }
}
