/*
 * Avalonia user control whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;

namespace EventPlayerDesktop.App.Views;

public partial class PlayerGroup : UserControl
{
    public PlayerGroup()
    {
        this.InitializeComponent();
    }
}
