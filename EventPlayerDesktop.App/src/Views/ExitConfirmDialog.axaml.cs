/*
 * Modal window that closes with a boolean result: true from the confirm handler, false from cancel
 * or Escape, so a caller awaiting the dialog receives that value.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace EventPlayerDesktop.App.Views;

public partial class ExitConfirmDialog : Window
{
    public ExitConfirmDialog()
    {
        InitializeComponent();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void Confirm_Click(object? sender, RoutedEventArgs e)
    {
        Close(true);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so Escape stops here rather than reaching other key handlers.
            e.Handled = true;
            Close(false);
            return;
        }

        // Keys other than Escape keep the window's default handling.
        base.OnKeyDown(e);
    }
}
