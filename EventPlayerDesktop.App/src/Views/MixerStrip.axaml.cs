using Avalonia.Controls;
using Avalonia.Input;
using EventPlayerDesktop.App.Controls;

namespace EventPlayerDesktop.App.Views;

public partial class MixerStrip : UserControl
{
    public MixerStrip()
    {
        InitializeComponent();
    }

    // Click anywhere on either LED's body to cycle the visual style.
    private void OnLedAreaPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Style state lives in LedStyleService, not this control, so both meters switch together.
        LedStyleService.Cycle();
        // Marks the press handled so it does not bubble to parent handlers.
        e.Handled = true;
    }
}
