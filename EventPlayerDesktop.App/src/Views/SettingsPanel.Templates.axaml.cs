/*
 * Builds the settings panel's templates and item theme in code rather than markup, each bound by
 * property name to whatever item it displays. The ComboBoxItem theme ties each item's enabled
 * state to its IsAvailable value and dims disabled items. The device template pairs a name with a
 * translated "not connected" note that shows only while the device is unavailable. The output-row
 * template places a slot label beside selectors built by CreateSelector, and the panel template
 * supplies a ten-column EqualColumnsPanel.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using EventPlayerDesktop.App.Controls;
using EventPlayerDesktop.App.Converters;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Core;
namespace EventPlayerDesktop.App.Views;

public partial class SettingsPanel : UserControl
{
    private static ControlTheme CreateAvailabilityItemTheme()
    {
        // BasedOn is null when there is no running application or no ComboBoxItem theme resource,
        // leaving only the setters added here.
        var theme = new ControlTheme(typeof(ComboBoxItem))
        {
            BasedOn = Application.Current?.FindResource(typeof(ComboBoxItem)) as ControlTheme
        };
        // Unavailable entries become disabled, so they stay listed but cannot be picked.
        theme.Setters.Add(new Setter(InputElement.IsEnabledProperty, new Binding("IsAvailable")));

        // The nested :disabled selector targets the items disabled by the binding above and
        // renders them at 45% opacity.
        var disabledStyle = new Style(x => x.Nesting().Class(":disabled"));
        disabledStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.45));
        theme.Children.Add(disabledStyle);

        return theme;
    }

    private static IDataTemplate CreateDriverModeTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var label = new TextBlock();
            // A path-less binding takes the item itself, so the converter receives the whole
            // driver mode value to produce its label.
            label.Bind(TextBlock.TextProperty, new Binding { Converter = DriverModeLabelConverter.Instance });
            return label;
        });
    }

    private static IDataTemplate CreateDeviceItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            panel.Children.Add(name);

            var notConnected = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            SetTranslatedText(notConnected, "audio_not_connected");
            // A resource observable updates the brush if the resource changes, for example when
            // the theme switches.
            notConnected.Bind(TextBlock.ForegroundProperty, notConnected.GetResourceObservable("EpDangerBrush"));
            // The leading "!" negates the bound value, so the note appears only when IsAvailable
            // is false.
            notConnected.Bind(Visual.IsVisibleProperty, new Binding("!IsAvailable"));
            panel.Children.Add(notConnected);

            return panel;
        });
    }

    private static IDataTemplate CreateOutputRowTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            // "132,*" gives the label a fixed 132-pixel column and leaves the remaining width for
            // the selectors.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("132,*"),
                MinHeight = 32
            };

            var slotLabel = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            slotLabel.Bind(TextBlock.TextProperty, new Binding("SlotLabel"));
            row.Children.Add(slotLabel);

            // The device box and channel grid share one cell; their visibility bindings decide
            // which one shows.
            var selectors = new Grid();
            Grid.SetColumn(selectors, 1);
            row.Children.Add(selectors);

            var deviceBox = CreateSelector("Devices", "SelectedDevice");
            deviceBox.Margin = new Thickness(16, 0, 0, 0);
            deviceBox.Bind(Visual.IsVisibleProperty, new Binding("ShowDeviceSelector"));
            selectors.Children.Add(deviceBox);

            var channels = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,200,8,200")
            };
            channels.Bind(Visual.IsVisibleProperty, new Binding("ShowChannelSelectors"));
            selectors.Children.Add(channels);

            var leftChannelBox = CreateSelector("Channels", "SelectedLeftChannel");
            Grid.SetColumn(leftChannelBox, 1);
            channels.Children.Add(leftChannelBox);

            var rightChannelBox = CreateSelector("Channels", "SelectedRightChannel");
            Grid.SetColumn(rightChannelBox, 3);
            channels.Children.Add(rightChannelBox);

            return row;
        });
    }

    private static ComboBox CreateSelector(string itemsPath, string selectedPath)
    {
        var comboBox = new ComboBox
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        // Foreground comes from the row item's FieldForeground.
        comboBox.Bind(TemplatedControl.ForegroundProperty, new Binding("FieldForeground"));
        return comboBox;
    }

    private static ITemplate<Panel?> CreateEqualColumnsPanelTemplate()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var panel = new EqualColumnsPanel();
            // Template priority lets a locally set Columns value override this default of 10.
            panel.SetValue(EqualColumnsPanel.ColumnsProperty, 10, BindingPriority.Template);
            return panel;
        });
    }

    private static void SetTranslatedText(TextBlock textBlock, string key)
    {
        // ProvideValue is called without a service provider; the result is either a binding, which
        // keeps the text current when it updates, or a plain value, which is set once.
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is IBinding binding)
            textBlock.Bind(TextBlock.TextProperty, binding);
        else
            textBlock.Text = value?.ToString();
    }
}
