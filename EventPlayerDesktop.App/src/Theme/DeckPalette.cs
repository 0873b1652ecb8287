/*
 * Four fixed deck colours, parsed once when the type loads and looked up by zero-based deck index.
 */
using Avalonia.Media;

namespace EventPlayerDesktop.App.Theme;

/// <summary>The four deck identity colours.</summary>
public static class DeckPalette
{
    public static readonly Color Deck1 = Color.Parse("#467FAA");
    public static readonly Color Deck2 = Color.Parse("#5A8C5C");
    public static readonly Color Deck3 = Color.Parse("#B28036");
    public static readonly Color Deck4 = Color.Parse("#82498C");

    /// <summary>
    /// Indexes outside 0 to 3, negatives included, fall back to Deck1.
    /// </summary>
    public static Color ForIndex(int index) => index switch
    {
        0 => Deck1, 1 => Deck2, 2 => Deck3, 3 => Deck4, _ => Deck1,
    };
}
