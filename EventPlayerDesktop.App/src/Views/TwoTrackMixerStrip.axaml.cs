/*
 * A view whose LED area, when pressed, calls LedStyleService.Cycle and consumes that press.
 */
using Avalonia.Controls;
using Avalonia.Input;
using EventPlayerDesktop.App.Controls;

namespace EventPlayerDesktop.App.Views;

public partial class TwoTrackMixerStrip : UserControl
{
    public TwoTrackMixerStrip()
    {
        InitializeComponent();
    }

    void OnLedAreaPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        LedStyleService.Cycle();
        // Marking it handled stops the press bubbling to parent controls.
        e.Handled = true;
    }
}
