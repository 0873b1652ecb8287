/*
 * Shows a window that first asks whether to install the sound effect pack, then runs the
 * installation through the service and reports the outcome. A shared _installing flag blocks
 * folder changes, closing and repeat installs while work is in progress. The install runs on the
 * thread pool. Progress reports come back through a Progress instance created on the UI thread.
 * When existing files are found, the service awaits ResolveOverwriteAsync, which shows the choice
 * panel and waits until Overwrite, Skip or Cancel completes the pending choice.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.Core.SoundEffects;
using System.Threading.Tasks;

namespace EventPlayerDesktop.App.Views;

public partial class SoundEffectPackDialog : Window
{
    private readonly SoundEffectPackService _service;
    private readonly Func<Task<string?>> _pickFolder;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the pending overwrite question; it is non-null only while the choice panel is waiting
    /// for an answer.
    /// </summary>
    private TaskCompletionSource<bool>? _overwriteChoice;
    private bool _installing;

    /// <summary>
    /// Parameterless form with a picker that always yields null, so ChangeFolder_Click never
    /// changes the folder when this constructor is used.
    /// </summary>
    public SoundEffectPackDialog() : this(new SoundEffectPackService(), () => Task.FromResult<string?>(null))
    {
    }

    public SoundEffectPackDialog(SoundEffectPackService service, Func<Task<string?>> pickFolder)
    {
        InitializeComponent();
        _service = service;
        _pickFolder = pickFolder;
        ApplyStaticTexts();
        UpdateTargetText();
    }

    private static LocalizationService Loc => LocalizationService.Instance;

    private void ApplyStaticTexts()
    {
        TitleText.Text = Loc["sfx_first_run_title"];
        AskMessage.Text = Loc["sfx_first_run_message"];
        ChangeFolderButton.Content = Loc["sfx_change_folder"];
        LaterButton.Content = Loc["sfx_first_run_later"];
        InstallButton.Content = Loc["sfx_download_now"];
        CancelButton.Content = Loc["sfx_download_cancel"];
        SkipButton.Content = Loc["sfx_pack_skip"];
        OverwriteButton.Content = Loc["sfx_pack_overwrite"];
        FailedCloseButton.Content = Loc["dialog_close"];
    }

    private void UpdateTargetText()
    {
        TargetPathText.Text = Loc.Format("sfx_target_folder", _service.TargetDir);
    }

    private async void ChangeFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (_installing)
            return;

        var path = await _pickFolder();
        if (!string.IsNullOrWhiteSpace(path))
        {
            _service.SetTargetDir(path);
            UpdateTargetText();
        }
    }

    private void Later_Click(object? sender, RoutedEventArgs e)
    {
        if (_installing)
            return;

        _service.MarkFirstRunPrompted();
        Close();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        if (_installing)
            return;

        // Dismissing from the ask stage counts as having been prompted, the same as Later.
        if (AskPanel.IsVisible)
            _service.MarkFirstRunPrompted();

        Close();
    }

    private async void Install_Click(object? sender, RoutedEventArgs e)
    {
        if (_installing)
            return;

        _installing = true;
        // Marked before work starts, so a failed or cancelled install does not bring the prompt
        // back.
        _service.MarkFirstRunPrompted();

        AskPanel.IsVisible = false;
        ChoicePanel.IsVisible = false;
        FailedPanel.IsVisible = false;
        ProgressPanel.IsVisible = true;
        CancelButton.IsEnabled = true;
        CloseButton.IsEnabled = false;
        SetProgress(0, Loc["sfx_pack_working"]);

        _cts = new CancellationTokenSource();
        // Progress captures the current UI context here, so OnState runs on the UI thread even
        // though the service reports from a worker thread.
        var progress = new Progress<SoundEffectPackState>(OnState);

        try
        {
            // Task.Run keeps the service off the UI thread, which is why ResolveOverwriteAsync
            // must marshal its UI changes.
            var (installed, skipped) = await Task.Run(() => _service.InstallAsync(
                progress,
                ResolveOverwriteAsync,
                _cts.Token));

            _installing = false;
            ProgressPanel.IsVisible = false;
            // The installed value becomes the dialog result for whoever awaited this window.
            Close(installed);
        }
        catch (OperationCanceledException)
        {
            _service.CancelAndCleanup();
            _installing = false;
            ProgressPanel.IsVisible = false;
            Close();
        }
        catch (Exception ex)
        {
            _installing = false;
            ProgressPanel.IsVisible = false;
            FailedMessage.Text = Loc.Format("sfx_pack_failed", ex.Message);
            FailedPanel.IsVisible = true;
            CloseButton.IsEnabled = true;
        }
        finally
        {
            _cts?.Dispose();
            // Cleared so a late Cancel_Click finds no source and does nothing.
            _cts = null;
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        _cts?.Cancel();
        // If the service is waiting on the overwrite question, answering false releases that wait
        // instead of leaving it pending.
        _overwriteChoice?.TrySetResult(false);
        _overwriteChoice = null;
    }

    private void Overwrite_Click(object? sender, RoutedEventArgs e) => CompleteChoice(true);

    private void Skip_Click(object? sender, RoutedEventArgs e) => CompleteChoice(false);

    private void CompleteChoice(bool overwrite)
    {
        ChoicePanel.IsVisible = false;
        ProgressPanel.IsVisible = true;
        _overwriteChoice?.TrySetResult(overwrite);
        _overwriteChoice = null;
    }

    private async Task<bool> ResolveOverwriteAsync(int existingCount)
    {
        // Continuations run asynchronously, so TrySetResult from a UI click does not run the
        // service's remaining work inline on the UI thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Assigned on the UI thread, the same thread where CompleteChoice and Cancel_Click
            // read and clear it.
            _overwriteChoice = completion;
            ChoiceMessage.Text = Loc.Format("sfx_pack_existing_message", existingCount);
            ProgressPanel.IsVisible = false;
            ChoicePanel.IsVisible = true;
        });

        return await completion.Task;
    }

    private void OnState(SoundEffectPackState state)
    {
        switch (state)
        {
            case SoundEffectPackState.Downloading downloading:
                if (downloading.TotalBytes > 0)
                {
                    // For example, 512 of 2048 bytes gives 25; with an unknown total of 0, the
                    // branch below shows the generic working text instead.
                    var percent = (int)(downloading.DownloadedBytes * 100 / downloading.TotalBytes);
                    var text = Loc.Format("sfx_pack_downloading_fmt", percent);
                    if (downloading.Resumed)
                        text += "（续传）";
                    SetProgress(percent, text);
                }
                else
                {
                    SetProgress(0, Loc["sfx_pack_working"]);
                }
                break;
            case SoundEffectPackState.Verifying:
                SetProgress(100, Loc["sfx_pack_verifying"]);
                break;
            case SoundEffectPackState.Extracting extracting:
                // For example, 3 of 12 entries gives 25; a Total of 0 shows 0 to avoid dividing by
                // zero.
                SetProgress(extracting.Total > 0 ? extracting.Done * 100 / extracting.Total : 0,
                    Loc.Format("sfx_pack_extracting", extracting.Done, extracting.Total));
                break;
            // Only the message text is refreshed here; ResolveOverwriteAsync switches the panels.
            case SoundEffectPackState.NeedChoice choice:
                ChoiceMessage.Text = Loc.Format("sfx_pack_existing_message", choice.ExistingCount);
                break;
        }
    }

    private void SetProgress(int percent, string text)
    {
        // Clamping keeps a computed percent above 100 or below 0 inside the bar's range.
        DownloadProgress.Value = Math.Clamp(percent, 0, 100);
        ProgressText.Text = text;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Unlike Close_Click, Escape closes without marking the first-run prompt as shown.
        if (e.Key == Key.Escape && !_installing)
        {
            e.Handled = true;
            Close();
        }
        else
        {
            base.OnKeyDown(e);
        }
    }
}
