/*
 * Controls which side panels, dialogs and sheets of the main window are open. Each opener sets its
 * own Is...Open flag and clears the flags of the panels it replaces. Feature gating turns a
 * feature's tier, the login state and the subscription state into a block reason, and
 * PromptPremium turns a block into either the account panel or a purchase prompt. A deck takeover
 * holds one pending action until the user confirms, then stops auto-play before running it. Other
 * commands save the language, theme and scrollbar choices under local application data, and
 * Dispose tears everything down once.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.App.Controls;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.App.Theme;
using EventPlayerDesktop.Audio.Windows;
using Avalonia;

namespace EventPlayerDesktop.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private void CloseAutoPlayPanel()
    {
        IsAutoPlayPanelOpen = false;
    }

    [RelayCommand]
    private void ToggleSettingsPanel()
    {
        // Closing goes through RequestCloseSettingsPanel, so unapplied audio changes ask for
        // confirmation instead of closing at once.
        if (IsSettingsPanelOpen)
        {
            RequestCloseSettingsPanel();
        }
        else
        {
            // Opening settings clears the auto-play, lyrics, pad-settings and account panels; the
            // about and premium panels are left as they are.
            IsAutoPlayPanelOpen = false;
            IsLyricsPanelOpen = false;
            IsPadSettingsOpen = false;
            IsAccountPanelOpen = false;
            IsSettingsPanelOpen = true;
        }
    }

    [RelayCommand]
    private void CloseSettingsPanel() => RequestCloseSettingsPanel();

    private void RequestCloseSettingsPanel()
    {
        // With pending changes the settings panel stays open and only the confirmation dialog is
        // raised, so whether it closes is decided by that dialog.
        if (HasPendingAudioChanges())
            IsAudioApplyConfirmOpen = true;
        else
            IsSettingsPanelOpen = false;
    }

    private bool HasPendingAudioChanges()
    {
        // Builds preferences from the current selections and compares them with the last applied
        // snapshot; any difference counts as pending.
        return !AudioPreferencesEqual(BuildAudioPreferences(), _appliedAudioPreferences);
    }

    [RelayCommand]
    private void OpenLyricsPanel()
    {
        IsSettingsPanelOpen = false;
        IsPadSettingsOpen = false;
        IsAccountPanelOpen = false;
        IsLyricsPanelOpen = true;
        // Auto-play and lyrics both feed IsRightPanelExpanded, so the right panel stays expanded
        // and now shows lyrics.
        IsAutoPlayPanelOpen = false;
    }

    [RelayCommand]
    private void CloseLyricsPanel()
    {
        IsLyricsPanelOpen = false;
    }

    public bool IsLyricsTabActive => IsLyricsPanelOpen;

    /// <summary>
    /// Auto-play and lyrics share the right panel; the two opacities swap which one is visible
    /// instead of removing either from the layout.
    /// </summary>
    public double AutoPlayPanelOpacity => IsLyricsTabActive ? 0 : 1;

    public double LyricsPanelOpacity => IsLyricsTabActive ? 1 : 0;

    public bool IsRightPanelExpanded => IsAutoPlayPanelOpen || IsLyricsPanelOpen;
    /// <summary>
    /// The mini indicator appears only while the auto-play engine runs and the full right panel is
    /// collapsed.
    /// </summary>
    public bool IsAutoPlayMiniVisible => AutoPlay.IsEngineRunning && !IsRightPanelExpanded;

    public TranslateTransform RightRailTransform { get; } = CreateSlideTransform(x: 100);

    public TranslateTransform RightPanelTransform { get; } = CreateSlideTransform(x: 420);

    /// <summary>
    /// Any later change to X animates over 220 ms with cubic ease-out. The starting offsets of 100
    /// and 420 differ from the 0 and 320 set by UpdateRightRailTransform, so the first update also
    /// slides.
    /// </summary>
    private static TranslateTransform CreateSlideTransform(double x)
    {
        return new TranslateTransform
        {
            X = x,
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = TranslateTransform.XProperty,
                    Duration = TimeSpan.FromMilliseconds(220),
                    Easing = new CubicEaseOut()
                }
            }
        };
    }

    private void UpdateRightRailTransform()
    {
        // When expanded, the rail moves 320 to the left while the panel moves from 320 to 0, so
        // both travel the same distance together; collapsing reverses both.
        RightRailTransform.X = IsRightPanelExpanded ? -320 : 0;
        RightPanelTransform.X = IsRightPanelExpanded ? 0 : 320;
    }

    /// <summary>
    /// Only one action can be pending; a second request replaces the first without running it.
    /// </summary>
    private void RequestDeckTakeover(Action action)
    {
        _pendingDeckTakeover = action;
        IsDeckTakeoverConfirmOpen = true;
    }

    [RelayCommand]
    private void ConfirmDeckTakeover()
    {
        // The action is taken and the field cleared before it runs, so a new request made while it
        // runs is kept. Auto-play is stopped first so the deck is free when the action runs.
        var action = _pendingDeckTakeover;
        _pendingDeckTakeover = null;
        IsDeckTakeoverConfirmOpen = false;
        AutoPlay.StopFromDeckTakeover();
        action?.Invoke();
    }

    [RelayCommand]
    private void CancelDeckTakeover()
    {
        _pendingDeckTakeover = null;
        IsDeckTakeoverConfirmOpen = false;
    }

    [RelayCommand]
    private void CloseImportBlocked()
    {
        IsImportBlockedDialogOpen = false;
    }

    [RelayCommand]
    private void ToggleRightPanel()
    {
        // Collapsing clears both auto-play and lyrics, but expanding always opens the auto-play
        // tab.
        if (IsRightPanelExpanded)
        {
            IsAutoPlayPanelOpen = false;
            IsLyricsPanelOpen = false;
            return;
        }

        OpenAutoPlayPanel();
    }

    [RelayCommand]
    private void SelectAutoPlayTab()
    {
        OpenAutoPlayPanel();
    }

    [RelayCommand]
    private void ClosePadSettings() => IsPadSettingsOpen = false;

    private void OpenPadSettings()
    {
        // When access is blocked, PromptPremium decides what to show and no panel flags are
        // changed here.
        if (!CanAccess(AppFeature.PadPlayer))
        {
            PromptPremium();
            return;
        }

        IsAutoPlayPanelOpen = false;
        IsSettingsPanelOpen = false;
        IsLyricsPanelOpen = false;
        IsAccountPanelOpen = false;
        IsPadSettingsOpen = true;
    }

    [RelayCommand]
    private void ToggleAccountPanel()
    {
        if (IsAccountPanelOpen)
        {
            IsAccountPanelOpen = false;
            return;
        }

        IsAutoPlayPanelOpen = false;
        IsSettingsPanelOpen = false;
        IsLyricsPanelOpen = false;
        IsPadSettingsOpen = false;
        IsAccountPanelOpen = true;
    }

    [RelayCommand]
    private void CloseAccountPanel() => IsAccountPanelOpen = false;

    [RelayCommand]
    private void ToggleAboutPanel()
    {
        // The other openers shown here never clear IsAboutPanelOpen, but opening About clears all
        // of them.
        if (IsAboutPanelOpen) { IsAboutPanelOpen = false; return; }
        IsAutoPlayPanelOpen = false;
        IsSettingsPanelOpen = false;
        IsLyricsPanelOpen = false;
        IsPadSettingsOpen = false;
        IsAccountPanelOpen = false;
        IsAboutPanelOpen = true;
    }

    [RelayCommand]
    private void CloseAboutPanel() => IsAboutPanelOpen = false;

    [RelayCommand]
    private void OpenLegalDocument(string document)
    {
        // Any value other than the two named ones, null included, falls back to the user
        // agreement.
        var (titleKey, bodyKey) = document switch
        {
            "privacy" => ("legal_title_privacy_policy", "legal_privacy_policy_text"),
            "deletion" => ("legal_title_account_deletion", "legal_account_deletion_text"),
            _ => ("legal_title_user_agreement", "legal_user_agreement_text")
        };
        var loc = LocalizationService.Instance;
        LegalDocumentTitle = loc[titleKey];
        var text = loc[bodyKey];
        // The three replacements strip leading and trailing spaces or tabs from each line, then
        // trim the text and merge runs of line breaks into one. For example, "  A  \n\n  B"
        // becomes "A\nB", so blank lines disappear.
        text = Regex.Replace(text, @"(?m)^[ \t]+", string.Empty);
        text = Regex.Replace(text, @"[ \t]+$", string.Empty, RegexOptions.Multiline);
        LegalDocumentBody = Regex.Replace(text.Trim(), @"(\r?\n)+", "\n");
        IsLegalDocumentOpen = true;
    }

    [RelayCommand]
    private void CloseLegalDocument() => IsLegalDocumentOpen = false;

    [RelayCommand]
    private void OpenIcpFiling()
    {
        // A failure to start the browser is ignored without a status message.
        try { Process.Start(new ProcessStartInfo("https://beian.miit.gov.cn") { UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private void CloseTrackDetail() => IsTrackDetailOpen = false;

    /// <summary>
    /// Opens the detail sheet for a library track and wires its actions: load to a deck, add to
    /// auto-play, lyrics, removal from the open playlist, and preview on the Preview output.
    /// </summary>
    private void ShowTrackDetail(LibraryTrackViewModel track)
    {
        // Loading to a deck is offered only while the auto-play engine is stopped; the four-deck
        // choice follows from not being in two-track mode.
        var detail = new TrackDetailViewModel(
            track,
            canRemove: Library.CanRemoveTracksFromCurrentPlaylist,
            fourDecks: !IsTwoTrack,
            canLoadToPlayer: !AutoPlay.IsEngineRunning);
        detail.LoadToPlayerRequested = (_, deckIndex) =>
        {
            // The sheet closes even when no load handler is attached, because the call is
            // null-conditional.
            Library.TrackLoadToDeckRequested?.Invoke(track.Track, deckIndex);
            IsTrackDetailOpen = false;
        };
        detail.OpenAutoPlayRequested = OpenAutoPlayPanel;
        detail.AddToAutoPlayRequested = () =>
        {
            AutoPlay.AddPath(track.Track.FilePath);
            StatusText = $"已添加到自动播放列表：{track.Title}";
        };
        detail.CloseRequested = () => IsTrackDetailOpen = false;
        detail.LyricsRequested = OpenLyricsPanel;
        detail.RemoveRequested = () => Library.RemoveTrackFromCurrentPlaylist(track);
        detail.PreviewToggleRequested = () =>
        {
            // The player is created on demand; if it is unavailable the toggle does nothing,
            // because EnsurePreview has already set the status.
            if (EnsurePreview() is not { } preview)
                return;
            // The file is reloaded only when a different path is loaded (compared
            // case-insensitively), so toggling the same track pauses or resumes instead of
            // restarting.
            if (!string.Equals(preview.LoadedPath, detail.FilePath, StringComparison.OrdinalIgnoreCase))
                preview.Load(detail.FilePath);
            preview.TogglePlayPause();
        };
        // Stop reads the field directly, so it never creates a player just to stop it.
        detail.PreviewStopRequested = () => _previewAudio?.Stop();
        // Calling EnsurePreview here creates the player when the sheet opens; if that fails, the
        // sheet gets no preview deck.
        detail.PreviewDeck = EnsurePreview() is not null ? _previewDeck : null;
        TrackDetail = detail;
        IsTrackDetailOpen = true;
    }

    /// <summary>
    /// The preview player opens its own WASAPI output on the Preview route's device. Where that
    /// output cannot be opened, the status line says so and preview stays off.
    /// </summary>
    private PreviewAudioPlayer? EnsurePreview()
    {
        // A player that was created is reused; after a failure the field stays null, so the next
        // call tries again.
        if (_previewAudio is not null)
            return _previewAudio;
        try
        {
            // The Preview slot is matched case-insensitively; a missing route or device passes a
            // null device id to the player.
            var route = AudioRoutes.FirstOrDefault(r => string.Equals(r.Slot, "Preview", StringComparison.OrdinalIgnoreCase));
            _previewAudio = new PreviewAudioPlayer(route?.SelectedDevice?.Id);
            _previewDeck = new DeckViewModel(_previewAudio.Deck, 4, PickAudioFileAsync);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Instance.Format("preview_unavailable", ex.Message);
        }
        return _previewAudio;
    }

    private void OnTrackRemovedFromPlaylist(LibraryTrackViewModel track)
    {
        var detail = TrackDetail;
        // Only the sheet showing the removed file closes (paths compared case-insensitively);
        // TrackDetail itself keeps its reference.
        if (detail is not null &&
            string.Equals(detail.FilePath, track.Track.FilePath, StringComparison.OrdinalIgnoreCase))
            IsTrackDetailOpen = false;
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = "https://eventplayer-home.example", UseShellExecute = true });
        }
        catch
        {
            StatusText = "无法打开浏览器";
        }
    }

    [RelayCommand]
    private void SelectLedStyle(int id)
    {
        LedStyleService.Select(id);
    }

    [RelayCommand]
    private void SetLanguage(string language)
    {
        // Unsupported values are ignored, and an unchanged value returns before any notification
        // or file write.
        if (language is not ("zh-CN" or "zh-TW" or "en" or "System" )) return;
        if (language == _languageMode) return;
        _languageMode = language;
        // The four selection flags are raised so that radio-style bindings refresh when
        // _languageMode changes.
        OnPropertyChanged(nameof(IsChineseSimplified));
        OnPropertyChanged(nameof(IsChineseTraditional));
        OnPropertyChanged(nameof(IsEnglish));
        OnPropertyChanged(nameof(IsSystemLanguage));
        LocalizationService.Instance.SetLanguage(language);
        try
        {
            // The choice is stored as plain text; a failed write is swallowed, so the new language
            // still holds for the session.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EventPlayerDesktop", "language.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, language);
        }
        catch { }
    }

    [RelayCommand]
    private void SetTheme(string mode)
    {
        // As with language, unknown or unchanged modes return before anything is applied or saved.
        if (mode is not ("Light" or "Dark" or "System")) return;
        if (mode == _themeMode) return;
        _themeMode = mode;
        OnPropertyChanged(nameof(IsLightTheme));
        OnPropertyChanged(nameof(IsDarkTheme));
        OnPropertyChanged(nameof(IsSystemTheme));
        // The logo source depends on the theme, so it is refreshed with the theme flags.
        OnPropertyChanged(nameof(AppLogoSource));
        AppTheme.Apply(mode);
        AppTheme.SavePreference(mode);
        // Route styling is re-applied after the theme has been applied and saved.
        ApplyRouteTheme();
    }

    [RelayCommand]
    private void SetDeskMode(string mode)
    {
        // Unrecognised strings map to four-track, which then needs premium like the other
        // non-two-track modes.
        var newMode = mode switch
        {
            "FourTrack" or "4T" => DeskMode.FourTrack,
            "TwoTrack" or "2T" => DeskMode.TwoTrack,
            "TwoTrackTwoPads" or "2T+2P" => DeskMode.TwoTrackTwoPads,
            _ => DeskMode.FourTrack
        };
        // Only two-track is free. For example, "2T+2P" without premium prompts and leaves DeskMode
        // unchanged. The check uses IsPremiumUnlocked, which an active trial also satisfies.
        if (newMode != DeskMode.TwoTrack && !IsPremiumUnlocked)
        {
            PromptPremium();
            return;
        }
        DeskMode = newMode;
    }

    private void UpdateDeckCoverSizes()
    {
        // Every deck gets 51 in two-track mode and 53 in the other modes.
        var size = IsTwoTrack ? 51d : 53d;
        foreach (var deck in Decks) deck.CoverSize = size;
    }

    private void UpdatePremiumStatus()
    {
        // An active trial or an active subscription unlocks premium here, unlike CheckAccess,
        // which ignores the trial.
        IsPremiumUnlocked = _premium.IsTrialActive || IsSubscriptionActive;
        // The checks run in order: paid but no longer active shows the expired label, an active
        // subscription shows the unlocked label, a trial shows the days left, and anything else
        // shows the free label.
        PremiumStatusText = Account.IsPaid && !IsSubscriptionActive
            ? "订阅已到期"
            : IsSubscriptionActive
                ? "Pro · 已解锁"
                : _premium.IsTrialActive ? $"Pro 试用 · 剩余 {_premium.TrialDaysLeft} 天" : "免费版";
    }

    /// <summary>本地订阅有效：is_paid 且未到期（到期时间按 UTC 比较；payment_type=lifetime 或无到期时间视为长期有效）。</summary>
    public bool IsSubscriptionActive
    {
        get
        {
            if (!Account.IsPaid) return false;
            if (string.Equals(Account.PaymentType, "lifetime", StringComparison.OrdinalIgnoreCase)) return true;
            var expire = Account.ExpireDate;
            if (string.IsNullOrWhiteSpace(expire)) return true;
            // An expiry string that cannot be parsed counts as inactive. A date with no offset is
            // read as UTC and compared with the current UTC time, and the subscription stays
            // active only strictly before that moment.
            return DateTime.TryParse(expire, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expireAt)
                   && DateTime.UtcNow < expireAt;
        }
    }

    /// <summary>
    /// 功能权限判定。免费功能恒放行；其余功能未登录时拒绝，登录级功能登录即放行，
    /// 付费功能需订阅有效，试用不额外放行任何功能。
    /// </summary>
    public AccessBlock CheckAccess(AppFeature feature)
    {
        var tier = FeatureCatalog.TierOf(feature);
        // Free features pass before login is checked, so they work while logged out.
        if (tier == FeatureTier.Free) return AccessBlock.None;
        if (!Account.IsLoggedIn) return AccessBlock.NeedLogin;
        if (tier == FeatureTier.Login) return AccessBlock.None;
        if (!IsSubscriptionActive) return AccessBlock.NeedPurchase;
        return AccessBlock.None;
    }

    public bool CanAccess(AppFeature feature) => CheckAccess(feature) == AccessBlock.None;

    public void PromptPremium()
    {
        // When logged out, both premium dialogs close and the account panel opens; other open
        // panels are left as they are.
        if (!Account.IsLoggedIn)
        {
            StatusText = "该功能需要登录后使用";
            IsPremiumPanelOpen = false;
            IsPremiumPromptOpen = false;
            IsAccountPanelOpen = true;
            return;
        }

        // When logged in but blocked, every side panel and the premium panel close, leaving only
        // the purchase prompt.
        StatusText = "该功能需要付费订阅后使用";
        IsAutoPlayPanelOpen = false;
        IsSettingsPanelOpen = false;
        IsLyricsPanelOpen = false;
        IsPadSettingsOpen = false;
        IsAccountPanelOpen = false;
        IsPremiumPanelOpen = false;
        IsPremiumPromptOpen = true;
    }

    [RelayCommand]
    private void ConfirmPremiumPrompt()
    {
        IsPremiumPromptOpen = false;
        Premium.ShowLockedNotice = true;
        IsPremiumPanelOpen = true;
        // The plans load without being awaited, so the panel shows at once and fills in later; the
        // returned task is discarded.
        _ = Premium.LoadPlansAsync();
    }

    [RelayCommand]
    private void CancelPremiumPrompt() => IsPremiumPromptOpen = false;

    private void OpenLoginForPurchase()
    {
        // Swaps the premium panel for the account panel so the purchase can continue after login.
        IsPremiumPanelOpen = false;
        IsAccountPanelOpen = true;
    }

    private void OpenPurchaseWebsite()
    {
        try { Process.Start(new ProcessStartInfo { FileName = "https://eventplayer-home.example", UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private void ClosePremiumPanel() => IsPremiumPanelOpen = false;

    private static string FormatTone(double normalized)
    {
        // Maps 0–1 to −15…+15 dB around the 0.5 midpoint. For example, 0.75 gives +7.5 dB, 0 gives
        // −15.0 dB and 0.5 gives "0.0" with no sign.
        var gain = (normalized - 0.5) * 30.0;
        return gain.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + " dB";
    }

    private static string ScrollbarPreferencePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EventPlayerDesktop", "hide-scrollbars.txt");

    private static bool LoadScrollbarPreference()
    {
        try
        {
            if (File.Exists(ScrollbarPreferencePath))
            {
                // Only a file whose trimmed content is exactly "0" shows scrollbars; any other
                // content hides them.
                return !string.Equals(File.ReadAllText(ScrollbarPreferencePath).Trim(), "0", StringComparison.Ordinal);
            }
        }
        catch { /* 无法读取时默认隐藏 */ }
        // A missing file or a read error also means hidden scrollbars.
        return true;
    }

    private void ApplyScrollBarVisibility()
    {
        // Writes an opacity resource that applies to the whole app, and does nothing when no
        // Application exists.
        if (Application.Current is { } app)
            app.Resources["EpScrollBarOpacity"] = HideWindowScrollbars ? 0d : 1d;
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;

        UpdateState.Changed -= OnUpdateStateChanged;
        CancelBalanceAnimation();
        // Session state is saved while auto-play, the engine and the deck set are still alive,
        // before each is disposed.
        SaveSessionState();
        AutoPlay.Dispose();
        _engine.Dispose();
        _deckSet.Dispose();
    }
}
