/*
 * Wires its lists to item templates, a container theme and a panel after loading its markup, and
 * opens a modal about dialog over the owning window when the about row is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.App.Views;

public partial class SettingsPanel : UserControl
{
    public SettingsPanel()
    {
        InitializeComponent();
        // The item templates and themes are built in code (SettingsPanel.Templates and SettingsPanel.LedStyleTemplate).
        DriverModeBox.ItemTemplate = CreateDriverModeTemplate();
        DeviceBox.ItemTemplate = CreateDeviceItemTemplate();
        DeviceBox.ItemContainerTheme = CreateAvailabilityItemTheme();
        RoutesList.ItemTemplate = CreateOutputRowTemplate();
        LedStylesList.ItemsPanel = CreateEqualColumnsPanelTemplate();
        LedStylesList.ItemTemplate = LedStyleOptionTemplate;
    }

    private async void AboutRow_Click(object? sender, RoutedEventArgs e)
    {
        // ShowDialog needs a Window owner, so nothing opens when the control is not hosted in one.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var vm = DataContext as MainWindowViewModel;
        // The version falls back to an empty string when the DataContext is not a
        // MainWindowViewModel.
        var version = vm?.AppVersionText ?? string.Empty;
        var dlg = new AboutDialog(version);
        await dlg.ShowDialog(owner);
    }
}
