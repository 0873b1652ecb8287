/*
 * Code-behind for a panel whose close handler hides the profile editor by clearing a flag on its
 * account view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.App.Views;

public partial class ProfileContactPanel : UserControl
{
    public ProfileContactPanel()
    {
        InitializeComponent();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing when DataContext is null or not an AccountViewModel.
        if (DataContext is AccountViewModel account)
            account.IsProfileEditOpen = false;
    }
}
