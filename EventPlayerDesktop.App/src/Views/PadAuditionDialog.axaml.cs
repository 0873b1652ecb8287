/*
 * Auditions one audio file: Play loads the path into a lazily created preview player and starts
 * it, Stop halts it, and a 120 ms timer refreshes progress and button states. Closing the window
 * stops the timer and disposes the player.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.Audio.Windows;

namespace EventPlayerDesktop.App.Views;

public partial class PadAuditionDialog : Window
{
    private readonly string? _path;
    private readonly DispatcherTimer _timer;
    private PreviewAudioPlayer? _player;

    public PadAuditionDialog() : this(null, string.Empty)
    {
    }

    public PadAuditionDialog(string? path, string displayName)
    {
        InitializeComponent();
        // Blank paths become null, which disables Play and shows the localized not-set text.
        _path = string.IsNullOrWhiteSpace(path) ? null : path;
        FileNameText.Text = _path is null ? LocalizationService.Instance["not_set"] : displayName;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _timer.Tick += (_, _) => UpdateProgress();
        _timer.Start();
        Closed += (_, _) =>
        {
            _timer.Stop();
            _player?.Dispose();
            _player = null;
        };
        UpdateButtons();
    }

    /// <summary>
    /// Created on first use; if construction throws, this returns null and tries again on the next
    /// access.
    /// </summary>
    private PreviewAudioPlayer? Player
    {
        get
        {
            if (_player is not null) return _player;
            try { _player = new PreviewAudioPlayer(); }
            catch { _player = null; }
            return _player;
        }
    }

    private void Play_Click(object? sender, RoutedEventArgs e)
    {
        if (_path is null) return;
        var player = Player;
        if (player is null) return;
        // Load or play failures are swallowed; the buttons then reflect whatever state the player
        // reports.
        try { player.Load(_path); player.Deck.Play(); }
        catch { }
        UpdateButtons();
    }

    private void Stop_Click(object? sender, RoutedEventArgs e)
    {
        _player?.Stop();
        UpdateProgress();
        UpdateButtons();
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private void UpdateProgress()
    {
        if (_player is null)
        {
            ProgressBar.Progress = 0;
            return;
        }

        var duration = _player.Duration.TotalSeconds;
        // Played fraction clamped to 0..1, e.g. 3 s of 12 s gives 0.25; a zero duration shows 0
        // rather than dividing by zero.
        ProgressBar.Progress = duration > 0 ? Math.Clamp(_player.Position.TotalSeconds / duration, 0, 1) : 0;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var playing = _player?.IsPlaying == true;
        // Play needs a path and no playback; Stop needs playback.
        PlayButton.IsEnabled = _path is not null && !playing;
        StopButton.IsEnabled = playing;
        PlayButton.Opacity = PlayButton.IsEnabled ? 1 : 0.35;
        StopButton.Opacity = StopButton.IsEnabled ? 1 : 0.35;
    }
}
