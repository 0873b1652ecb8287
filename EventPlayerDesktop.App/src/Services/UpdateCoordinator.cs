using Avalonia.Controls;
using Avalonia.Threading;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.Views;
using EventPlayerDesktop.Core.Network;

namespace EventPlayerDesktop.App.Services;

/// <summary>
/// Asks the backend for the latest release. A newer one sets <see cref="UpdateState"/> and opens
/// <see cref="UpdateDialog"/> over the owner; a manual check also reports "up to date" and failures
/// as a toast.
/// </summary>
public static class UpdateCoordinator
{
    private static bool _checking;

    public static void ScheduleStartupCheck(Window owner, TimeSpan delay)
        => DispatcherTimer.RunOnce(() => _ = CheckAsync(owner, manual: false), delay <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : delay);

    public static async Task CheckAsync(Window owner, bool manual)
    {
        if (_checking)
            return;
        _checking = true;
        try
        {
            var loc = LocalizationService.Instance;
            var result = await new ApiClient().CheckUpdateAsync();
            if (!result.Ok || result.Info is null)
            {
                if (manual)
                    Toast(owner, loc.Format("update_check_failed", result.Message));
                return;
            }
            if (result.Info.VersionCode <= UpdateService.CurrentVersionCode)
            {
                UpdateState.Set(null);
                if (manual)
                    Toast(owner, loc["update_latest"]);
                return;
            }
            UpdateState.Set(result.Info);
            if (owner.IsVisible)
                await new UpdateDialog(result.Info).ShowDialog(owner);
        }
        finally
        {
            _checking = false;
        }
    }

    private static void Toast(Window owner, string message)
    {
        if (owner is MainWindow main)
            main.ShowToast(message);
    }
}
