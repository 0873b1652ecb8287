/*
 * Shows a modal window for changing a password, laid over its owner and bound to a data context
 * the caller supplies. Eye buttons switch each password box between masked and plain text and swap
 * the matching icon.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EventPlayerDesktop.App.Views;

public partial class ChangePasswordDialog : Window
{
    private const char MaskedChar = '●';

    public ChangePasswordDialog()
    {
        InitializeComponent();
    }

    public static async Task ShowOver(Window owner, object dataContext)
    {
        var d = new ChangePasswordDialog { DataContext = dataContext };
        // Copies the owner's position and size so the dialog covers it exactly.
        d.Position = new Avalonia.PixelPoint(owner.Position.X, owner.Position.Y);
        d.Width = owner.Bounds.Width;
        d.Height = owner.Bounds.Height;
        // The returned task completes only when the dialog closes.
        await d.ShowDialog(owner);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private void ToggleNewPassword_Click(object? sender, RoutedEventArgs e)
        => TogglePassword(NewPasswordBox, NewPasswordEye);

    private void ToggleConfirmPassword_Click(object? sender, RoutedEventArgs e)
        => TogglePassword(ConfirmPasswordBox, ConfirmPasswordEye);

    private static void TogglePassword(TextBox box, Image eye)
    {
        bool isMasked = box.PasswordChar == MaskedChar;
        // '\0' turns masking off, so an open eye means the text is visible.
        box.PasswordChar = isMasked ? '\0' : MaskedChar;
        // The icon is null if there is no current application or the resource is not an IImage.
        eye.Source = Avalonia.Application.Current?.FindResource(isMasked ? "IconEyeOpen" : "IconEyeClosed") as Avalonia.Media.IImage;
    }
}
