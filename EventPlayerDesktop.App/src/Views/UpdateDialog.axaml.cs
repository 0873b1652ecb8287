/*
 * Shows an available update's version and changelog, then downloads and launches its installer on
 * request. The private _downloading flag is set when a download starts and cleared when it ends,
 * and the close button, Later button and Escape key all check it first. The download runs through
 * UpdateService, which reports percent progress back to the dialog's progress bar. If the
 * installer starts, the dialog closes and the app shuts down, either through MainWindow or through
 * the desktop lifetime.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.Core.Update;

namespace EventPlayerDesktop.App.Views;

/// <summary>
/// Shows a newer version's release notes and lets the user download and
/// install it. While downloading the dialog cannot be closed; forced
/// updates show an extra hint.
/// </summary>
public partial class UpdateDialog : Window
{
    private readonly AppUpdateInfo _info;
    /// <summary>
    /// Each dialog creates its own service instance, used only by Update_Click.
    /// </summary>
    private readonly UpdateService _service = new();
    private bool _downloading;

    public UpdateDialog(AppUpdateInfo info)
    {
        InitializeComponent();
        _info = info;
        ApplyInfo();
    }

    // Parameterless constructor for the designer / XAML previewer.
    public UpdateDialog()
        : this(new AppUpdateInfo(0, string.Empty, string.Empty, null, null, null, false))
    {
    }

    private void ApplyInfo()
    {
        var loc = LocalizationService.Instance;
        // A blank VersionName falls back to the numeric code, so VersionCode 42 is titled "v42".
        var version = string.IsNullOrWhiteSpace(_info.VersionName)
            ? $"v{_info.VersionCode}"
            : _info.VersionName;
        TitleText.Text = loc.Format("update_title", version);

        // Forced (mandatory) updates say so.
        ForceHintText.Text = loc["update_force_hint"];
        ForceHintText.IsVisible = _info.ForceUpdate;

        // A null changelog stays null after the trim, so the scroller is hidden in that case too.
        var changelog = _info.Changelog?.Trim();
        ChangelogText.Text = changelog;
        ChangelogScroller.IsVisible = !string.IsNullOrWhiteSpace(changelog);

        LaterButton.Content = loc["update_later"];
        UpdateButton.Content = loc["update_now"];
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        if (!_downloading)
        {
            Close();
        }
    }

    private void Later_Click(object? sender, RoutedEventArgs e)
    {
        if (!_downloading)
        {
            Close();
        }
    }

    private async void Update_Click(object? sender, RoutedEventArgs e)
    {
        if (_downloading)
        {
            return;
        }

        var loc = LocalizationService.Instance;
        // The flag and the disabled controls are set before the first await, so a second click or
        // a close attempt during the download does nothing.
        _downloading = true;
        ErrorText.IsVisible = false;
        ProgressPanel.IsVisible = true;
        DownloadProgress.Value = 0;
        ProgressText.Text = "0%";
        UpdateButton.IsEnabled = false;
        UpdateButton.Content = loc["update_downloading"];
        LaterButton.IsVisible = false;
        CloseButton.IsEnabled = false;

        // Progress<T> captures the UI synchronization context here, so its callbacks can update
        // the controls directly.
        var progress = new Progress<int>(percent =>
        {
            DownloadProgress.Value = percent;
            ProgressText.Text = $"{percent}%";
        });

        string? path = null;
        string? errorKey = null;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // require.
            var result = await _service.DownloadAsync(_info, progress).ConfigureAwait(true);
            if (result.Ok)
            {
                path = result.Path;
            }
            else
            {
                errorKey = result.ErrorKey;
            }
        }
        catch (Exception)
        {
            // Any exception is shown as the generic download failure message.
            errorKey = "update_download_failed";
        }

        // The controls are restored whatever the outcome, so the user can retry or leave.
        _downloading = false;
        UpdateButton.IsEnabled = true;
        CloseButton.IsEnabled = true;
        LaterButton.IsVisible = true;

        // A null path means the download failed; an empty ErrorKey from the service falls back to
        // the generic message.
        if (path == null)
        {
            ProgressPanel.IsVisible = false;
            UpdateButton.Content = loc["update_now"];
            ErrorText.Text = loc[errorKey ?? "update_download_failed"];
            ErrorText.IsVisible = true;
            return;
        }

        // If the installer fails to start, the downloaded file is reported as a generic download
        // failure.
        if (!UpdateService.LaunchInstaller(path))
        {
            ProgressPanel.IsVisible = false;
            UpdateButton.Content = loc["update_now"];
            ErrorText.Text = loc["update_download_failed"];
            ErrorText.IsVisible = true;
            return;
        }

        // Installer started — close our window, then have the main window
        // shut the app down (or shut down directly when there is none).
        // Owner is read before Close, which clears it.
        var owner = Owner;
        Close();
        if (owner is MainWindow main)
        {
            main.CloseForUpdate();
        }
        else
        {
            (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.Shutdown();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape is swallowed here so it closes the dialog only when no download is running.
        if (e.Key == Key.Escape && !_downloading)
        {
            e.Handled = true;
            Close();
            return;
        }

        base.OnKeyDown(e);
    }
}
