/*
 * Dialog window that watches its AccountViewModel data context and closes when IsProfileEditOpen
 * becomes false; its close button clears that flag itself.
 */
using Avalonia.Controls;
using EventPlayerDesktop.App.ViewModels;
using System.ComponentModel;

namespace EventPlayerDesktop.App.Views;

public partial class ProfileContactDialog : Window
{
    private AccountViewModel? _vm;

    public ProfileContactDialog()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            // Unsubscribes from the previous view model first, so a replaced data context can no
            // longer close this window.
            if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged!;
            _vm = DataContext as AccountViewModel;
            if (_vm is not null) _vm.PropertyChanged += OnVmPropertyChanged!;
        };

        Closed += (_, _) =>
        {
            // Detaches on close so the view model's event no longer references this window.
            if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged!;
        };
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AccountViewModel.IsProfileEditOpen))
        {
            if (_vm?.IsProfileEditOpen == false) Close();
        }
    }

    private void Close_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_vm is not null) _vm.IsProfileEditOpen = false;
        Close();
    }
}
