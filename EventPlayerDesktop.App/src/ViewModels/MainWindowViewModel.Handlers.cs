/*
 * Main-window event handlers. Library actions are forwarded to the auto-play list or to a deck,
 * and deck imports are refused with a dialog while the auto-play engine runs. Account changes
 * update premium state and open or close the account panel, and auto-play changes re-raise the
 * mini-player visibility flag. Premium-gated commands and playlist transport get their
 * availability from the predicates below, and audio choices are matched by backend and id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EventPlayerDesktop.Core.Library;

namespace EventPlayerDesktop.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    // Sample rates offered for UI selection, in ascending order.
    private static readonly int[] AllSampleRates = [44100, 48000, 88200, 96000, 176400, 192000];

    /// <summary>
    /// All three premium gates read the same flag, so they enable and disable together.
    /// </summary>
    private bool CanUsePro() => IsPremiumUnlocked;
    private bool CanUse10x() => IsPremiumUnlocked;
    private bool CanUseShortClip() => IsPremiumUnlocked;

    private void OnRouteLabelChanged(object? _, EventArgs __)
    {
        // Every route relabels itself on any label change, whichever route raised it.
        foreach (var route in AudioRoutes) route.RefreshLabel();
    }
    private void OnOpenPadSettings(int _) => OpenPadSettings();
    private bool CanUsePlaylistTransport() => AutoPlay.IsEngineRunning;
    private void RaiseImportBlocked() => IsImportBlockedDialogOpen = true;

    private (double InMs, double OutMs)? AutoPlayConfiguredRange(string path) => AutoPlay.GetConfiguredRange(path);

    private void ResetOutputBalance() => OutputBalance = 100d;

    private void OnAutoPlayPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsAutoPlayMiniVisible depends on these two properties, so its binding is notified only
        // when one of them changes.
        if (e.PropertyName is nameof(AutoPlayViewModel.IsEngineRunning)
            or nameof(AutoPlayViewModel.IsPlaying))
            OnPropertyChanged(nameof(IsAutoPlayMiniVisible));
    }


    // Picker delegate shared by the Pads and AutoPlay add buttons.
    private Task<IReadOnlyList<string>> PickAudioFilesAsync()
        => AudioFilesPicker is null
            ? Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>())
            : AudioFilesPicker.Invoke();

    private void OnLibraryAddTracks(IReadOnlyList<LibraryTrack> tracks, bool replace, bool playNow)
    {
        // Only each track's FilePath goes to the list, and the replace flag is passed through
        // unchanged.
        AutoPlay.AddPaths(tracks.Select(t => t.FilePath), replace);
        OpenAutoPlayPanel();
        // Playback restarts from the list's first entry only after the new paths are added.
        if (playNow)
            AutoPlay.PlayListFromStart();
        StatusText = $"已添加到自动播放列表：{tracks.Count} 首";
    }

    // Load into T1.
    private void OnLibraryImportTrack(LibraryTrack track)
    {
        // While the engine runs, a deck load is refused and the blocked dialog is shown, the same
        // effect as RaiseImportBlocked.
        if (AutoPlay.IsEngineRunning)
        {
            IsImportBlockedDialogOpen = true;
            return;
        }
        // This always targets the first deck, and unlike the indexed import it sets no status
        // text.
        Decks[0].LoadFile(track.FilePath, true);
    }

    // Load from library to specified deck T1~T4.
    private void OnLibraryImportTrackToDeck(LibraryTrack track, int deckIndex)
    {
        if (AutoPlay.IsEngineRunning)
        {
            IsImportBlockedDialogOpen = true;
            return;
        }
        // An out-of-range index is dropped silently, with no dialog or status.
        if (deckIndex < 0 || deckIndex >= Decks.Count)
            return;
        Decks[deckIndex].LoadFile(track.FilePath, true);
        // The status shows the deck 1-based, so deckIndex 2 shows "T3".
        StatusText = $"已导入到 T{deckIndex + 1}";
    }

    // Adds a library track to the auto-play list.
    private void OnLibraryAddTrackToPlaylist(LibraryTrack track)
    {
        AutoPlay.AddPath(track.FilePath, 0d, 0d);
        OpenAutoPlayPanel();
        StatusText = $"已添加到自动播放列表：{track.Title}";
    }

        private void OnAccountPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Premium state follows both the paid flag and the login state.
        if (e.PropertyName is nameof(AccountViewModel.IsPaid) or nameof(AccountViewModel.IsLoggedIn))
        {
            UpdatePremiumStatus();
            // A successful login closes the account panel.
            if (e.PropertyName == nameof(AccountViewModel.IsLoggedIn)
                && Account.IsLoggedIn)
                IsAccountPanelOpen = false;
        }
        // After registration succeeds, the panel must reopen so the welcome card is visible.
        if (e.PropertyName == nameof(AccountViewModel.IsRegistrationSuccessOpen)
            && Account.IsRegistrationSuccessOpen)
            IsAccountPanelOpen = true;
    }

    /// <summary>
    /// A blank id never matches, and only available choices count. Backend is compared ignoring
    /// case but id is compared exactly, so "WASAPI" matches "wasapi", while "Dev1" does not match
    /// "dev1".
    /// </summary>
    private bool IsAudioChoiceAvailable(string backend, string? id)
        => !string.IsNullOrWhiteSpace(id)
            && AudioChoices.Any(c => c.IsAvailable
                && string.Equals(c.Backend, backend, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Id, id, StringComparison.Ordinal));

}
