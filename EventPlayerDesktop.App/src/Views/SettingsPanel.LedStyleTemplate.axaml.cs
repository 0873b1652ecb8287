/*
 * Gives SettingsPanel one shared template that displays LED style options as LedStyleOptionView
 * controls.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using EventPlayerDesktop.App.Controls;

namespace EventPlayerDesktop.App.Views
{
    public partial class SettingsPanel : UserControl
    {
        /// <summary>
        /// Ignores the item and name scope, building a new view on each call.
        /// </summary>
        private static readonly IDataTemplate LedStyleOptionTemplate =
            new FuncDataTemplate<object>((_, _) => new LedStyleOptionView());
    }
}
