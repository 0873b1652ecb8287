/*
 * Avalonia user control whose constructor builds its child controls from the paired AXAML markup.
 */
using Avalonia.Controls;

namespace EventPlayerDesktop.App.Views;

public partial class RightPanel : UserControl
{
    public RightPanel()
    {
        InitializeComponent();
    }
}
