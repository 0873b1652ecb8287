using Avalonia.Controls;
using EventPlayerDesktop.App.Localization;
using EventPlayerDesktop.App.ViewModels;
using EventPlayerDesktop.App.Views;

namespace EventPlayerDesktop.App.Services;

/// <summary>
/// Opens <see cref="SoundEffectPackDialog"/>: once at first start while the pack folder is still
/// empty and the prompt was never answered, and whenever the user imports from the pad settings.
/// </summary>
public static class SoundEffectPackCoordinator
{
    public static async Task RunStartupAsync(Window owner, PadsViewModel pads, Func<Task<string?>> pickFolder)
    {
        var service = new SoundEffectPackService();
        var installed = Directory.Exists(service.TargetDir) && Directory.EnumerateFiles(service.TargetDir).Any();
        if (service.FirstRunPrompted || installed)
            return;
        await ShowAsync(owner, service, pads, pickFolder);
    }

    public static Task ImportManuallyAsync(Window owner, PadsViewModel pads, Func<Task<string?>> pickFolder)
        => ShowAsync(owner, new SoundEffectPackService(), pads, pickFolder);

    private static async Task ShowAsync(Window owner, SoundEffectPackService service, PadsViewModel pads, Func<Task<string?>> pickFolder)
    {
        var copied = await new SoundEffectPackDialog(service, pickFolder).ShowDialog<object?>(owner);
        if (copied is not int count)
            return;
        // Pads showing a pack file pick up its official name.
        pads.RefreshLabels();
        if (owner is MainWindow main)
            main.ShowToast(LocalizationService.Instance.Format("sfx_pack_done", count, service.TargetDir));
    }
}
