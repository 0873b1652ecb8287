using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Threading;

namespace EventPlayerDesktop.App.Services;

/// <summary>
/// While a native file or folder dialog is open, keeps it centred over the owner window. Windows
/// only: the dialog is found as the foreground window owned by the owner's handle. Elsewhere (and
/// when the calls fail) it does nothing.
/// </summary>
public sealed class NativeDialogCenterer : IDisposable
{
    private readonly DispatcherTimer? _timer;

    private NativeDialogCenterer(Window owner)
    {
        if (!OperatingSystem.IsWindows() || owner.TryGetPlatformHandle()?.Handle is not { } ownerHandle)
            return;
        var centred = IntPtr.Zero;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        _timer.Tick += (_, _) =>
        {
            try
            {
                var dialog = GetForegroundWindow();
                if (dialog == centred || GetWindow(dialog, GwOwner) != ownerHandle
                    || !GetWindowRect(dialog, out var d) || !GetWindowRect(ownerHandle, out var o))
                    return;
                var x = o.Left + (o.Right - o.Left - (d.Right - d.Left)) / 2;
                var y = o.Top + (o.Bottom - o.Top - (d.Bottom - d.Top)) / 2;
                SetWindowPos(dialog, IntPtr.Zero, x, y, 0, 0, NoSizeNoZOrder);
                centred = dialog;
            }
            catch
            {
                _timer?.Stop();
            }
        };
        _timer.Start();
    }

    public static NativeDialogCenterer Attach(Window owner) => new(owner);

    public void Dispose() => _timer?.Stop();

    private const uint GwOwner = 4;
    private const uint NoSizeNoZOrder = 0x0001 | 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int cx, int cy, uint flags);
}
