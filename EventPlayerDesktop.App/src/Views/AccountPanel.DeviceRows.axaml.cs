/*
 * Builds in code the row controls for the account panel's device lists: a two-column grid with the
 * device's name and bound text on the left and an unbind button on the right. The two
 * public-facing builders share BuildDeviceRow and differ only in margin, the command path (an
 * ItemsControl or a ListBox ancestor) and whether the button uses the danger brush. Each row's
 * data context is the device, which the button sends as its command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using EventPlayerDesktop.App.Localization;

namespace EventPlayerDesktop.App.Views;

public partial class AccountPanel : UserControl
{
    /// <summary>
    /// Returns a new opaque brush on each call, because the top byte of the ARGB value is 0xFF.
    /// </summary>
    private static IBrush CreateAccentBrush()
    {
        return new SolidColorBrush { Color = Color.FromUInt32(0xFF467FAA) };
    }

    private static Control BuildLimitDeviceItem()
    {
        return BuildDeviceRow(
            new Thickness(0, 4, 0, 4),
            "$parent[ItemsControl].DataContext.RevokeLimitDeviceCommand",
            useDangerForeground: true);
    }

    private static Control BuildDeviceItem()
    {
        return BuildDeviceRow(
            new Thickness(2, 5, 2, 5),
            "$parent[ListBox].DataContext.RevokeDeviceCommand",
            useDangerForeground: false);
    }

    private static Control BuildDeviceRow(Thickness margin, string commandPath, bool useDangerForeground)
    {
        // "*,Auto" lets the details fill the remaining width while the button column shrinks to
        // its content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = margin
        };

        var details = new StackPanel();

        var nameText = new TextBlock { FontSize = 14 };
        nameText[!TextBlock.TextProperty] = new Binding("Name");
        details.Children.Add(nameText);

        var boundText = new TextBlock { FontSize = 12 };
        boundText[!TextBlock.TextProperty] = new Binding("BoundText");
        // A dynamic resource re-resolves the brush whenever the resource changes, such as on a
        // theme switch.
        boundText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("EpTextSecondaryBrush");
        details.Children.Add(boundText);

        grid.Children.Add(details);

        var unbindButton = new Button
        {
            FontSize = 12,
            Padding = new Thickness(8, 3, 8, 3)
        };
        Grid.SetColumn(unbindButton, 1);

        // ProvideValue gets no service provider, so the result may be a binding, which is attached
        // to stay live, or a plain value, which is set once.
        var content = new TrExtension("device_unbind").ProvideValue(null!);
        if (content is IBinding contentBinding)
            unbindButton[!ContentControl.ContentProperty] = contentBinding;
        else
            unbindButton.Content = content;

        if (useDangerForeground)
            unbindButton[!Button.ForegroundProperty] = new DynamicResourceExtension("EpDangerBrush");

        // The path climbs to the enclosing list's data context, because the row's context is the
        // device, not the panel's view model.
        // A binding built in code has no XAML namespaces, so the $parent[...] type is resolved here.
        unbindButton[!Button.CommandProperty] = new Binding(commandPath)
        {
            TypeResolver = (_, name) => name == nameof(ListBox) ? typeof(ListBox) : typeof(ItemsControl)
        };
        // An empty binding passes the row's own data context, the device, to the command.
        unbindButton[!Button.CommandParameterProperty] = new Binding();

        grid.Children.Add(unbindButton);

        return grid;
    }
}
