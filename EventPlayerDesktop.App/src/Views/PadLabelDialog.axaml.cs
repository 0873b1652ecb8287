using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace EventPlayerDesktop.App.Views;

/// <summary>
/// Modal dialog prompting for a sound pad label.
///
/// Closes with the entered string when the user confirms (button or Enter), or with
/// null when they cancel (close button or Esc).
/// </summary>
public partial class PadLabelDialog : Window
{
    /// <summary>
    /// Opens with an empty suggested label.
    /// </summary>
    public PadLabelDialog() : this(string.Empty) { }

    public PadLabelDialog(string initialLabel)
    {
        InitializeComponent();
        LabelBox.Text = initialLabel;

        // Focus the textbox once the dialog finishes opening and put the caret at the
        // end of the seed value.
        Opened += (_, _) =>
        {
            LabelBox.Focus();
            // Placing the caret needs focus already given. Text may be null, so an empty box puts
            // the caret at 0.
            LabelBox.CaretIndex = LabelBox.Text?.Length ?? 0;
        };
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);

    /// <summary>
    /// A null Text confirms as an empty string, so only cancel yields null.
    /// </summary>
    private void Confirm_Click(object? sender, RoutedEventArgs e) => Close(LabelBox.Text ?? string.Empty);

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter confirms, Esc cancels.
        if (e.Key == Key.Enter)
        {
            // Marked handled so the TextBox and window do not also act on Enter or Escape after
            // closing.
            e.Handled = true;
            Close(LabelBox.Text ?? string.Empty);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(null);
        }
    }
}
