/*
 * Creates and owns four timeline decks with ids 0 to 3 and two pad decks with ids 10 and 11, all
 * at 48 kHz, and disposes them together.
 */
using EventPlayerDesktop.Core.Audio;
namespace EventPlayerDesktop.Audio.Windows;
/// <summary>
/// Six player decks: four timeline decks and two pad decks.
/// </summary>
public sealed class AudioDeckSet : IDisposable
{
    public const int DeckSampleRate = 48_000;
    public WasapiDeck[] Decks { get; }
    public WasapiDeck[] PadDecks { get; }
    public AudioDeckSet()
    {
        Decks =
        [
            new WasapiDeck(0, DeckSampleRate),
            new WasapiDeck(1, DeckSampleRate),
            new WasapiDeck(2, DeckSampleRate),
            new WasapiDeck(3, DeckSampleRate)
        ];
        PadDecks =
        [
            new WasapiDeck(10, DeckSampleRate),
            new WasapiDeck(11, DeckSampleRate)
        ];
    }
    public IReadOnlyList<IDeck> AsDecks() => Decks;
    public IReadOnlyList<IDeck> AsPadDecks() => PadDecks;
    public void Dispose()
    {
        // Engines built on these decks do not dispose them, so this is where they are released.
        foreach (var deck in Decks) deck.Dispose();
        foreach (var deck in PadDecks) deck.Dispose();
    }
}
