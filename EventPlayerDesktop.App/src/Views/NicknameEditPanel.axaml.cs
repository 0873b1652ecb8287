using Avalonia.Controls;

namespace EventPlayerDesktop.App.Views;

public partial class NicknameEditPanel : UserControl
{
    public NicknameEditPanel()
    {
        // Builds the controls declared in the paired AXAML markup before anything uses them.
        InitializeComponent();
    }
}
