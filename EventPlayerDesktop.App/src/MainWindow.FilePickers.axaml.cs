/*
 * Wraps the window's storage-provider file and folder pickers so each native dialog opens with a
 * NativeDialogCenterer attached to this window until the picker returns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.App.Views;

namespace EventPlayerDesktop.App;

public partial class MainWindow : Window, IDragGhostHost
{
    private async Task<IReadOnlyList<IStorageFile>> ShowFilePickerAsync(FilePickerOpenOptions options)
    {
        // The using declaration disposes the centerer only after the awaited picker completes, so
        // it stays attached for the whole time the dialog is open.
        using var centerer = NativeDialogCenterer.Attach(this);
        return await StorageProvider.OpenFilePickerAsync(options);
    }

    private async Task<IReadOnlyList<IStorageFolder>> ShowFolderPickerAsync(FolderPickerOpenOptions options)
    {
        // The same attach-then-await pattern applies to folder selection.
        using var centerer = NativeDialogCenterer.Attach(this);
        return await StorageProvider.OpenFolderPickerAsync(options);
    }
}
