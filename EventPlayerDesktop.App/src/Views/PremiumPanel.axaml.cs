/*
 * Code-behind for an Avalonia user control whose constructor just loads the control's
 * markup-defined content.
 */
using Avalonia.Controls;

namespace EventPlayerDesktop.App.Views;

public partial class PremiumPanel : UserControl
{
    public PremiumPanel()
    {
        InitializeComponent();
    }
}
