/*
 * Code-behind for a user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace EventPlayerDesktop.App.Views;

public partial class PadSlot : UserControl
{
    public PadSlot()
    {
        // Loads that markup, so child controls exist once construction finishes.
        InitializeComponent();
    }
}
