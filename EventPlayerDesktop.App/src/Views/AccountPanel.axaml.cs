using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EventPlayerDesktop.App.ViewModels;

namespace EventPlayerDesktop.App.Views;

public partial class AccountPanel : UserControl
{
    // Keyboard-layout flags (Windows only).
    private const uint KlfActivate = 0x00000001;
    private const uint KlfSetForProcess = 0x00000100;

    // The password-class boxes (login / register / reset) we manage: ASCII-only
    // input and a temporary English-IME grab while one of them is focused.
    private readonly TextBox[] _passwordBoxes;

    // Saved per-window IME state so leaving a password box restores the user's IME
    // (passwords force English; everything else keeps Chinese/Japanese/Korean).
    private nint _savedImc;
    private nint _savedLayout;
    private bool _imeStateSaved;

    [DllImport("imm32.dll")]
    private static extern nint ImmAssociateContext(nint hWnd, nint hImc);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint threadId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadKeyboardLayout(string pwszKlid, uint flags);

    [DllImport("user32.dll")]
    private static extern nint ActivateKeyboardLayout(nint hkl, uint flags);

    public AccountPanel()
    {
        InitializeComponent();
        _passwordBoxes = new[] { PasswordBox, RegisterPasswordBox, RegisterConfirmBox, ResetPasswordBox, ResetConfirmBox };
        foreach (var box in _passwordBoxes)
        {
            box.GotFocus += Password_GotFocus;
            box.LostFocus += Password_LostFocus;
            // Tunnelling, so the filter sees typed text before the box inserts it.
            box.AddHandler(TextInputEvent, AsciiPassword_TextInput, RoutingStrategies.Tunnel);
        }
        // When the panel's content overflows, the vertical scrollbar appears over
        // the top-right of the scrollable content, covering the X close button
        // (which sits in the panel's padding). Track the bar's live width into a
        // right inset on that button row so the X always clears the bar.
        PanelScroll.LayoutUpdated += (_, _) => SyncCloseWithScrollBar();
        DeviceLimitList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildLimitDeviceItem());
        DeviceLimitTitle.Foreground = CreateAccentBrush();
        DeviceList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildDeviceItem());
    }

    /// <summary>
    /// Pushes the vertical scrollbar's current width into the header actions' right
    /// margin, so when the scrollbar appears the close X stays clear of it.
    /// Writes only when the value actually changes to avoid a layout loop.
    /// </summary>
    private void SyncCloseWithScrollBar()
    {
        var bar = PanelScroll.GetVisualDescendants()
            .OfType<Avalonia.Controls.Primitives.ScrollBar>()
            .FirstOrDefault(b => b.Orientation == Avalonia.Layout.Orientation.Vertical && b.IsVisible);
        // The right inset is the visible bar's width minus 7. A 12-pixel bar gives a margin of 5,
        // and with no visible bar the margin becomes -7.
        var reserve = (bar?.Bounds.Width ?? 0) - 7;
        var target = new Thickness(0, 0, reserve, 0);
        // Setting the margin triggers another layout pass and so another LayoutUpdated. Writing
        // only on change keeps this from repeating forever.
        if (HeaderActions.Margin != target)
        {
            HeaderActions.Margin = target;
        }
    }

    private void Password_GotFocus(object? sender, GotFocusEventArgs e)
    {
        // Only Windows gets the IME switch; other platforms are left untouched.
        if (!OperatingSystem.IsWindows() || _imeStateSaved)
        {
            return;
        }

        var hwnd = (TopLevel.GetTopLevel((Visual)sender!)?.TryGetPlatformHandle()?.Handle) ?? IntPtr.Zero;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        // Detaching the IME context with a zero handle disables composition for the window. The
        // returned previous context is kept so it can be reattached on restore.
        _savedImc = ImmAssociateContext(hwnd, IntPtr.Zero);
        // A thread id of 0 reads the layout of the calling UI thread, which is the layout restored
        // later.
        _savedLayout = GetKeyboardLayout(0);
        // Loads the English layout by its layout identifier. If loading fails, the IME is still
        // detached but the layout is left as it was.
        var eng = LoadKeyboardLayout("00000409", 0x00000001);
        if (eng != IntPtr.Zero)
        {
            ActivateKeyboardLayout(eng, KlfSetForProcess);
        }
        // This is set even when the layout switch failed, so the restore still reattaches the
        // saved IME context.
        _imeStateSaved = true;
    }

    private void Password_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        // Defer one tick: focus may move to another password box (tab / programmatic)
        // and the saved IME state must be kept in between. The restore checks the
        // live focus instead of relying on this event's sender.
        Dispatcher.UIThread.Post(RestoreImeStateIfLeavingPassword);
    }

    private void RestoreImeStateIfLeavingPassword()
    {
        if (!_imeStateSaved)
        {
            return;
        }
        var top = TopLevel.GetTopLevel(this);
        var focused = top?.FocusManager?.GetFocusedElement();
        // Focus is still inside one of the managed password boxes, so English stays active and the
        // saved state is kept for the eventual restore.
        if (focused is TextBox tb && _passwordBoxes.Contains(tb))
        {
            return;
        }
        var hwnd = (top?.TryGetPlatformHandle()?.Handle) ?? IntPtr.Zero;
        if (hwnd != IntPtr.Zero)
        {
            if (_savedLayout != IntPtr.Zero)
            {
                ActivateKeyboardLayout(_savedLayout, KlfSetForProcess);
            }
            // The saved context is reattached even if the saved layout was zero, so IME
            // composition always comes back.
            ImmAssociateContext(hwnd, _savedImc);
        }
        // Clearing the fields lets the next password focus save fresh state.
        _imeStateSaved = false;
        _savedImc = IntPtr.Zero;
        _savedLayout = IntPtr.Zero;
    }

    private void TogglePasswordVisibility_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AccountViewModel vm)
        {
            return;
        }

        vm.IsPasswordVisible = !vm.IsPasswordVisible;
        PasswordBox.RevealPassword = vm.IsPasswordVisible;
        // PasswordChar="●" is already on the TextBox; Avalonia prefers PasswordChar
        // over RevealPassword. Toggle it so the reveal button works, and restore on hide.
        PasswordBox.PasswordChar = vm.IsPasswordVisible ? '\0' : '●';
    }

    private async void OpenChangePassword_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        // Fresh dialog each time so its own fields start empty; it inherits this
        // panel's DataContext so it can submit via the same AccountViewModel.
        (DataContext as AccountViewModel)?.PrepareChangePasswordDialog();
        await ChangePasswordDialog.ShowOver(owner, DataContext);
    }

    private void AsciiPassword_TextInput(object? sender, TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }
        // A whole input chunk is rejected if any character falls outside printable ASCII (space
        // through '~'). A mixed chunk is dropped entirely, not filtered.
        if (e.Text.Any(ch => ch < ' ' || ch > '~'))
        {
            e.Handled = true;
        }
    }

    private void AsciiPassword_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb)
        {
            return;
        }
        // This second filter covers text that reaches the box without passing the TextInput
        // filter. It keeps only 0x20–0x7E.
        var filtered = new string((tb.Text ?? string.Empty).Where(ch => ch is >= (char)0x20 and <= (char)0x7E).ToArray());
        // Stopping once the text is already clean prevents the assignment below from re-entering
        // this handler endlessly.
        if (filtered == tb.Text)
        {
            return;
        }
        var caret = tb.CaretIndex;
        tb.Text = filtered;
        // Clamping keeps the caret in range after characters were removed. For example, caret 10
        // in a text filtered to 6 characters lands at 6.
        tb.CaretIndex = Math.Min(caret, filtered.Length);
    }

    private void ToggleRegisterPasswordVisibility_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AccountViewModel vm)
        {
            return;
        }

        vm.IsRegisterPasswordVisible = !vm.IsRegisterPasswordVisible;
        RegisterPasswordBox.RevealPassword = vm.IsRegisterPasswordVisible;
        RegisterPasswordBox.PasswordChar = vm.IsRegisterPasswordVisible ? '\0' : '●';
    }

    private void ToggleRegisterConfirmVisibility_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AccountViewModel vm)
        {
            return;
        }

        vm.IsRegisterConfirmVisible = !vm.IsRegisterConfirmVisible;
        RegisterConfirmBox.RevealPassword = vm.IsRegisterConfirmVisible;
        RegisterConfirmBox.PasswordChar = vm.IsRegisterConfirmVisible ? '\0' : '●';
    }

    private void ProfileRow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not AccountViewModel vm || sender is not Control row)
        {
            return;
        }

        // Only the "device", "phone" and "email" tags act. Any other row is still marked handled.
        var field = row.Tag as string;
        if (field == "device")
        {
            vm.OpenDeviceManageCommand.Execute(null);
        }
        else if (field == "phone" || field == "email")
        {
            vm.EditProfileCommand.Execute(field);
        }

        e.Handled = true;
    }

    private async void RegisterAvatar_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AccountViewModel vm)
        {
            return;
        }
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        // The panel must be hosted in a Window, because the crop dialog below needs a modal owner.
        if (TopLevel.GetTopLevel(this) is not Window owner || storage is null)
        {
            return;
        }
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择头像",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("图片") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"] }],
        });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        var crop = new AvatarCropDialog(new Bitmap(path));
        // A null result means the crop was cancelled, and the avatar is left unchanged.
        var cropped = await crop.ShowDialog<Bitmap?>(owner);
        if (cropped is not null)
        {
            vm.SetRegisterAvatar(cropped);
        }
    }

    private async void ChangeAvatar_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AccountViewModel vm)
        {
            return;
        }
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null)
        {
            return;
        }
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择头像",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("图片") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"] }],
        });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        var crop = new AvatarCropDialog(new Bitmap(path));
        var cropped = await crop.ShowDialog<Bitmap?>(owner);
        if (cropped is not null)
        {
            await vm.SetAvatarBitmapAsync(cropped);
        }
    }
}
