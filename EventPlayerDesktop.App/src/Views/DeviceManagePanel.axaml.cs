/*
 * Avalonia panel code-behind whose close handler clears a flag on its AccountViewModel data
 * context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.App.Views;

public partial class DeviceManagePanel : UserControl
{
    public DeviceManagePanel() => InitializeComponent();

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        // A null or other data context is ignored, so closing then changes nothing.
        if (DataContext is AccountViewModel vm)
            vm.IsDeviceManageOpen = false;
    }
}
