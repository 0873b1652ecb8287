/*
 * Avalonia user control whose constructor does nothing but load its XAML layout.
 */
using Avalonia.Controls;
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
