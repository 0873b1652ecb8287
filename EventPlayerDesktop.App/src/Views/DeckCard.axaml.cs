using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using EventPlayerDesktop.App.Controls;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.App.Views;

public partial class DeckCard : UserControl
{
    /// <summary>Custom format key carrying the zero-based source deck index during a card drag.</summary>
    private const string DragSourceIndexFormat = "eventplayer/deck-index";

    /// <summary>Timestamp of the last drag completion, so a drag does not also count as a cover click.</summary>
    private DateTime _lastDragEnd;

    /// <summary>Pointer position when an eligible press began (drag armed by movement).</summary>
    private Point _dragStart;

    /// <summary>Loaded session path captured at press time; empty or stale decks never start a drag.</summary>
    private string? _dragPath;

    /// <summary>True after an eligible press and before release or drag completion.</summary>
    private bool _dragCandidate;

    public DeckCard()
    {
        InitializeComponent();
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragEnterEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // handledEventsToo is needed because child controls mark pointer presses handled; without
        // it pressing on the cover button would never arm a card drag.
        SlotRoot.AddHandler(PointerPressedEvent, OnDeckPointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        SlotRoot.AddHandler(PointerMovedEvent, OnDeckPointerMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        SlotRoot.AddHandler(PointerReleasedEvent, OnDeckPointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// The thumbnail doubles as the open button; a cover click opens the file dialog. Clicks
    /// landing within a moment of a completed drag are ignored so a drag never re-opens.
    /// </summary>
    private void OnCoverClick(object? sender, RoutedEventArgs e)
    {
        if (DateTime.UtcNow - _lastDragEnd < TimeSpan.FromMilliseconds(500))
        {
            return;
        }
        if (DataContext is DeckViewModel deck)
        {
            deck.LoadCommand.Execute(null);
        }
    }

    private void OnDeckPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _dragCandidate = false;
        _dragPath = null;
        // A drag is armed only for a left press on a deck whose session file still exists, and
        // never when the press began on a control that needs the pointer itself.
        if (DataContext is not DeckViewModel { SessionFilePath: { } path } || !File.Exists(path)
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || IsInteractiveSource(e.Source))
        {
            return;
        }

        _dragStart = e.GetPosition(SlotRoot);
        _dragPath = path;
        _dragCandidate = true;
    }

    private async void OnDeckPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragCandidate || _dragPath is null
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var position = e.GetPosition(SlotRoot);
        // Movement under 6 units on both axes stays a click, so a slightly shaky press on the card
        // does not start a drag.
        if (Math.Abs(position.X - _dragStart.X) < 6 && Math.Abs(position.Y - _dragStart.Y) < 6)
        {
            return;
        }

        // Commit to the drag and reset the candidate before awaiting so later move/release
        // events during the drag session cannot restart it.
        _dragCandidate = false;
        var data = new DataObject();
        data.Set(DataFormats.Text, _dragPath);
        // Carries this deck's Index as text so the target can reject a drop onto the same deck; an
        // empty value never parses, so such a drop is not treated as same-deck.
        data.Set(DragSourceIndexFormat, (DataContext as DeckViewModel)?.Index.ToString() ?? string.Empty);

        var window = TopLevel.GetTopLevel(this) as MainWindow;
        if (DataContext is DeckViewModel draggedDeck)
        {
            window?.ShowDeckDragGhost(draggedDeck);
        }

        try
        {
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
        }
        finally
        {
            // The ghost is hidden in finally so it cannot stay on screen if the drag throws.
            window?.HideDeckDragGhost();
        }
        // Stamped after the drag returns, so a cover Click raised when the drag ends falls inside
        // the 500 ms window in OnCoverClick and is ignored.
        _lastDragEnd = DateTime.UtcNow;
        _dragPath = null;
    }

    private void OnDeckPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _dragCandidate = false;
        _dragPath = null;
    }

    /// <summary>
    /// Whether a press began on an interactive descendant: buttons other than the cover,
    /// sliders, text boxes, the volume slider, or the waveform. Such presses never start a card drag.
    /// </summary>
    private static bool IsInteractiveSource(object? source)
    {
        // Walks up from the press source to the card, so a press on any nested part of a listed
        // control also counts.
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            switch (visual)
            {
                // The cover button is left out on purpose: it is where a track drag usually
                // starts.
                case Button button when !button.Classes.Contains("cover"):
                case Slider:
                case TextBox:
                case DeckVolumeSlider:
                case WaveformView:
                    return true;
            }
        }

        return false;
    }

    /// <summary>Copy-only deck move: a drag that starts on one deck may drop on another.</summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Setting None on a rejected drag also clears any highlight left by an earlier accepted
        // position.
        if (!TryGetTrackPath(e, out _) || IsSameDeck(e))
        {
            e.DragEffects = DragDropEffects.None;
            SetDropHighlight(false);
            return;
        }

        e.DragEffects = DragDropEffects.Copy;
        SetDropHighlight(true);
        e.Handled = true;
    }

    private void OnDragLeave(object? sender, DragEventArgs e) => SetDropHighlight(false);

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (!TryGetTrackPath(e, out var path) || IsSameDeck(e))
        {
            SetDropHighlight(false);
            return;
        }

        AcceptDrop(path);
        e.Handled = true;
    }

    /// <summary>Dropping a deck onto itself stays a no-op.</summary>
    private bool IsSameDeck(DragEventArgs e)
    {
        // Any missing or unparsable index yields false, so external file drops are always treated
        // as coming from another deck.
        return e.Data.Get(DragSourceIndexFormat) is string sourceIndex
            && int.TryParse(sourceIndex, out var index)
            && DataContext is DeckViewModel deck
            && index == deck.Index;
    }

    /// <summary>Loads a dropped file through the deck's normal open path (auto-load included).</summary>
    public void AcceptDrop(string path)
    {
        // The highlight is cleared first so the border resets even when no view model is bound.
        SetDropHighlight(false);
        if (DataContext is DeckViewModel deck)
        {
            // The true argument asks for the deck's auto-load behaviour, matching a load from the
            // cover click.
            deck.LoadFile(path, true);
        }
    }

    /// <summary>Accent border while a compatible track is dragged over the deck.</summary>
    public void SetDropHighlight(bool active)
    {
        if (active && DataContext is DeckViewModel deck)
        {
            SlotRoot.BorderBrush = deck.AccentBrush;
            SlotRoot.BorderThickness = new Thickness(2);
        }
        else
        {
            SlotRoot.BorderBrush = null;
            SlotRoot.BorderThickness = default;
        }
    }

    /// <summary>Resolves a dragged item to an audio file, preferring the list's plain-text payload.</summary>
    private static bool TryGetTrackPath(DragEventArgs e, out string path)
    {
        // The text payload must name an existing audio file; otherwise the file list is tried,
        // where only the extension is checked.
        if (e.Data.Get(DataFormats.Text) is string text && File.Exists(text) && IsAudioFile(text))
        {
            path = text;
            return true;
        }

        if (e.Data.GetFiles() is { } items)
        {
            // The first audio item wins; later dropped files are ignored.
            foreach (var item in items)
            {
                var local = item.TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(local) || !IsAudioFile(local))
                {
                    continue;
                }

                path = local;
                return true;
            }
        }

        path = string.Empty;
        return false;
    }

    private static readonly string[] AudioExtensions = [".wav", ".mp3", ".aiff", ".aif"];

    /// <summary>
    /// Path.GetExtension includes the dot, matching the list entries; the comparison ignores case
    /// so ".WAV" is accepted.
    /// </summary>
    private static bool IsAudioFile(string path) =>
        AudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
