using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace EventPlayerDesktop.App.Views;

[ExcludeFromCodeCoverage]
public partial class AboutPanel : UserControl
{
    public AboutPanel()
    {
        InitializeComponent();
    }
}
