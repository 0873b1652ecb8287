/*
 * Exercises the account flows end to end: AccountViewModel commands drive an ApiClient against the
 * shared server fixture, and the assertions read view-model flags, the session file on disk and
 * direct ApiClient calls. RegisteredAsync creates an account through ApiClientTests.RegisterAsync,
 * logs a fresh view model in with the same password and waits for its background work, so most
 * tests start from a logged-in view model whose session file sits in its own temp folder. Idle
 * polls IsBusy because commands issued during the post-login device refresh are skipped. The last
 * two tests go through MainWindowViewModel and UpdateService instead.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using EventPlayerDesktop.App.Services;
using EventPlayerDesktop.App.ViewModels;
using EventPlayerDesktop.Core.Network;
using EventPlayerDesktop.Core.Update;

namespace EventPlayerDesktop.Tests;

/// <summary>Account, devices, premium and update through the app's view models and services against the stand-in server.</summary>
[Collection("stand-in server")]
public class AccountTests(StandInServerFixture server)
{
    /// <summary>
    /// Every call puts the session file in a new folder, so tests that check whether the file
    /// exists, or what it holds, never see another test's session.
    /// </summary>
    private static AccountViewModel NewAccount(out string sessionPath)
    {
        sessionPath = Path.Combine(TestFiles.NewFolder(), "session.json");
        return new AccountViewModel(new ApiClient(), sessionPath);
    }

    private async Task<(AccountViewModel Vm, string Account, string SessionPath)> RegisteredAsync()
    {
        // The account is registered with the default password "secret1", which the login below has
        // to repeat.
        var (_, account, _) = await ApiClientTests.RegisterAsync(server);
        var vm = NewAccount(out var sessionPath);
        vm.Account = account;
        vm.Password = "secret1";
        // Without AgreeTerms the login stops at the terms check, as the login test below shows, so
        // it must be set before LoginCommand runs.
        vm.AgreeTerms = true;
        await vm.LoginCommand.ExecuteAsync(null);
        // AuthErrorText is passed as the assertion message, so a failed login reports its reason
        // in the test output.
        Assert.True(vm.IsLoggedIn, vm.AuthErrorText);
        // Login starts a background device refresh; waiting here keeps the caller's first command
        // from being skipped while IsBusy is still set.
        await Idle(vm);
        return (vm, account, sessionPath);
    }

    /// <summary>Login starts a device refresh in the background; commands are skipped while it runs.</summary>
    private static async Task Idle(AccountViewModel vm)
    {
        // Waits at most 200 × 10 ms, about two seconds, and returns without failing if the view
        // model is still busy; the caller's next assertion then shows the problem.
        for (var i = 0; i < 200 && vm.IsBusy; i++)
            await Task.Delay(10);
    }

    [AvaloniaFact]
    public async Task RegisterInFourStepsWithTheCodeFromTheServer()
    {
        var vm = NewAccount(out var sessionPath);
        // The GUID keeps the address unused on the shared server, so reruns do not collide with
        // accounts created earlier.
        var account = $"new{Guid.NewGuid():N}@example.test";
        vm.ShowRegisterCommand.Execute(null);
        vm.RegisterAccount = account;
        vm.RegisterAgree = true;
        // Step 1 needs both the account and the agreement flag before NextRegister moves on to
        // step 2.
        await vm.NextRegisterCommand.ExecuteAsync(null);
        Assert.True(vm.IsRegisterStep2, vm.AuthErrorText);
        await vm.SendCodeCommand.ExecuteAsync(null);
        // The server records the last code it sent for each account and purpose, so the test can
        // type it in as a user would.
        vm.RegisterCode = server.Server.LastCode(account, "Register")!;
        await vm.NextRegisterCommand.ExecuteAsync(null);
        Assert.True(vm.IsRegisterStep3, vm.AuthErrorText);
        vm.RegisterPassword = "secret1";
        vm.RegisterConfirm = "secret2";
        // A confirmation that differs from the password keeps the flow on step 3 and sets the
        // mismatch message; the retry with matching values advances to step 4.
        await vm.NextRegisterCommand.ExecuteAsync(null);
        Assert.Equal("两次输入的密码不一致", vm.AuthErrorText);
        vm.RegisterConfirm = "secret1";
        await vm.NextRegisterCommand.ExecuteAsync(null);
        Assert.True(vm.IsRegisterStep4);
        vm.RegisterNickname = "Stage Manager";
        // Finishing step 4 logs in, opens the success dialog, applies the nickname and writes the
        // session file that the last assertion checks.
        await vm.FinishRegistrationCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoggedIn, vm.AuthErrorText);
        Assert.True(vm.IsRegistrationSuccessOpen);
        Assert.Equal("Stage Manager", vm.DisplayName);
        Assert.True(File.Exists(sessionPath));
    }

    [AvaloniaFact]
    public async Task LoginRefusesAWrongPasswordAndTheTermsAreEnforced()
    {
        var (_, account, _) = await ApiClientTests.RegisterAsync(server);
        var vm = NewAccount(out var sessionPath);
        vm.Account = account;
        vm.Password = "secret1";
        // AgreeTerms is still false at this point, so the terms error comes first even though the
        // password is correct.
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("请先勾选同意用户协议和隐私政策", vm.AuthErrorText);
        vm.AgreeTerms = true;
        vm.Password = "wrong";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal(("账号或密码错误", false), (vm.AuthErrorText, vm.IsLoggedIn));
        // An empty password gets the missing-input message rather than the wrong-password one.
        vm.Password = "";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal("请输入账号和密码", vm.AuthErrorText);
        vm.Password = "secret1";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.True(vm.IsLoggedIn);
        // The saved session stores the account name as Username.
        Assert.Equal(account, AccountSessionStore.Load(sessionPath)!.Username);
    }

    [AvaloniaFact]
    public async Task ResetFromTheLoginPageOrChangeFromTheProfileWithACodeThenLogInWithTheNewPassword()
    {
        // Shared by both entry points: it sends a reset code, types it in with a matching new
        // password, then uses fresh clients to prove that the new password works and "secret1" no
        // longer does.
        async Task SetPasswordWithCodeAsync(AccountViewModel vm, string account, string password)
        {
            await vm.SendCodeCommand.ExecuteAsync(null);
            vm.ResetCode = server.Server.LastCode(account, "ResetPassword")!;
            // The chained assignment puts the same value in both fields, so the mismatch check
            // passes.
            vm.ResetPassword = vm.ResetConfirm = password;
            await vm.ResetPasswordCommand.ExecuteAsync(null);
            // AuthErrorIsError must be false; whatever text remains is shown as the assertion
            // message.
            Assert.False(vm.AuthErrorIsError, vm.AuthErrorText);
            Assert.True((await new ApiClient().LoginAsync(account, password)).Ok);
            Assert.False((await new ApiClient().LoginAsync(account, "secret1")).Ok);
        }

        var (_, forgotten, _) = await ApiClientTests.RegisterAsync(server);
        // The reset page works without a login, and this test never checks its session path.
        var resetPage = NewAccount(out _);
        resetPage.ShowResetPasswordCommand.Execute(null);
        resetPage.ResetAccount = forgotten;
        await SetPasswordWithCodeAsync(resetPage, forgotten, "newpass9");

        var (profile, account, _) = await RegisteredAsync();
        // From the profile, PrepareChangePasswordDialog runs first, and the helper then works for
        // the logged-in account without ResetAccount being set.
        profile.PrepareChangePasswordDialog();
        await SetPasswordWithCodeAsync(profile, account, "changed7");
    }

    [AvaloniaFact]
    public async Task NicknameAndAvatarAreSavedOnTheServer()
    {
        var (vm, _, sessionPath) = await RegisteredAsync();
        // EditProfile takes the field name as its parameter, and SaveProfile then sends
        // ProfileEditValue for that field.
        vm.EditProfileCommand.Execute("nickname");
        vm.ProfileEditValue = "Night DJ";
        await vm.SaveProfileCommand.ExecuteAsync(null);
        Assert.Equal("Night DJ", vm.DisplayName);

        // A blank 16×16 bitmap at 96 DPI is enough for the upload; its pixels are never checked.
        var bitmap = new WriteableBitmap(new PixelSize(16, 16), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        await vm.SetAvatarBitmapAsync(bitmap);
        // Idle waits for IsBusy to clear before the session file is read for the new AvatarUrl.
        await Idle(vm);
        var avatarUrl = AccountSessionStore.Load(sessionPath)!.AvatarUrl;
        // Downloading the stored URL proves the server holds non-empty avatar bytes.
        Assert.NotEmpty((await new ApiClient().DownloadBytesAsync(avatarUrl!))!);
    }

    [AvaloniaFact]
    public async Task DevicesAreListedAndRevokedAndTheLimitLetsTheUserFreeASlot()
    {
        var (vm, account, _) = await RegisteredAsync();
        // This machine is already bound by the login, so one seeded device makes the count two.
        server.Server.SeedDevice(account, "studio-pc", "Studio PC");
        await vm.LoadDevicesCommand.ExecuteAsync(null);
        Assert.Equal(2, vm.Devices.Count);
        // Each Devices entry wraps a server record, and Device.DeviceId picks out the seeded one.
        await vm.RevokeDeviceCommand.ExecuteAsync(vm.Devices.Single(d => d.Device.DeviceId == "studio-pc"));
        Assert.Single(vm.Devices);

        // Two other devices fill the account, so this machine's next login is refused.
        server.Server.SeedDevice(account, "pc-2", "PC 2");
        server.Server.SeedDevice(account, "pc-3", "PC 3");
        // vm.Devices has not been reloaded since the seeding, so Single() still picks this
        // machine, and its binding is removed.
        await vm.RevokeDeviceCommand.ExecuteAsync(vm.Devices.Single());
        vm.LogoutCommand.Execute(null);
        vm.Account = account;
        vm.Password = "secret1";
        await vm.LoginCommand.ExecuteAsync(null);
        // The refused login opens the device-limit dialog with the two seeded devices instead of
        // logging in.
        Assert.True(vm.IsDeviceLimitOpen, vm.AuthErrorText);
        Assert.Equal(2, vm.DeviceLimitDevices.Count);
        // Revoking a device from the dialog leaves the view model logged in, and the dialog is
        // closed once background work settles.
        await vm.RevokeLimitDeviceCommand.ExecuteAsync(vm.DeviceLimitDevices[0]);
        Assert.True(vm.IsLoggedIn, vm.AuthErrorText);
        await Idle(vm);
        Assert.False(vm.IsDeviceLimitOpen);
    }

    [AvaloniaFact]
    public async Task TheAccountPanelShowsTheBoundDevicesWithTheirUnbindButtons()
    {
        var (vm, _, _) = await RegisteredAsync();
        // The real AccountPanel is hosted in a headless window large enough for the device list to
        // be laid out.
        var window = new Avalonia.Controls.Window { Content = new EventPlayerDesktop.App.Views.AccountPanel { DataContext = vm }, Width = 560, Height = 900 };
        window.Show();
        // RunJobs drains pending UI work so that bindings and templates create the buttons before
        // the visual tree is searched.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var unbind = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<Avalonia.Controls.Button>()
            .Single(b => b.Content as string == "解绑");
        Assert.Same(vm.RevokeDeviceCommand, unbind.Command);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LogoutClearsTheSessionAndDeleteRemovesTheAccount()
    {
        var (vm, account, sessionPath) = await RegisteredAsync();
        vm.LogoutCommand.Execute(null);
        Assert.False(vm.IsLoggedIn);
        Assert.False(File.Exists(sessionPath));

        // The test relies on Account still being filled in after logout, so only the password is
        // entered again.
        vm.Password = "secret1";
        await vm.LoginCommand.ExecuteAsync(null);
        await Idle(vm);
        vm.OpenDeleteAccountCommand.Execute(null);
        // After confirmation the view model is logged out, and the server answers a login for the
        // deleted account with 404.
        await vm.ConfirmDeleteAccountCommand.ExecuteAsync(null);
        Assert.False(vm.IsLoggedIn);
        Assert.Equal(404, (await new ApiClient().LoginAsync(account, "secret1")).Code);
    }

    [AvaloniaFact]
    public async Task PlansLoadAndAnUnpaidOrderLeavesThePremiumGateLocked()
    {
        using var main = new MainWindowViewModel();
        await main.Premium.LoadPlansAsync();
        // The server offers four plans, matching the list that ApiClientTests checks by name.
        Assert.Equal(4, main.Premium.Plans.Count);

        var (_, account, _) = await ApiClientTests.RegisterAsync(server);
        main.Account.Account = account;
        main.Account.Password = "secret1";
        main.Account.AgreeTerms = true;
        await main.Account.LoginCommand.ExecuteAsync(null);
        Assert.True(main.Account.IsLoggedIn);
        await Idle(main.Account);
        main.Account.SelectPlanCommand.Execute(main.Account.Plans.FirstOrDefault());
        // The order is created but never marked paid, so checking it leaves the premium gate
        // locked and the status on the free text.
        await main.Account.CreateWechatOrderCommand.ExecuteAsync(null);
        await Idle(main.Account);
        await main.Account.CheckWechatOrderCommand.ExecuteAsync(null);
        Assert.False(main.IsPremiumUnlocked);
        Assert.Equal("免费版", main.PremiumStatusText);

        // Asking for the "4T" desk as a logged-in free user keeps the two-track desk and opens the
        // premium prompt; confirming the prompt opens the premium panel.
        main.SetDeskModeCommand.Execute("4T");
        Assert.True(main.IsTwoTrack);
        Assert.True(main.IsPremiumPromptOpen, "a logged-in free user gets the premium prompt");
        main.ConfirmPremiumPromptCommand.Execute(null);
        Assert.True(main.IsPremiumPanelOpen);
        main.Account.LogoutCommand.Execute(null);
    }

    [Fact]
    public async Task AnUpdateIsFoundDownloadedAndChecked()
    {
        var check = await new ApiClient().CheckUpdateAsync();
        // The server's latest release is newer than this build, so there is something to download.
        Assert.True(check.Info!.VersionCode > UpdateService.CurrentVersionCode);
        var percents = new List<int>();
        // Each reported percentage is collected in the list, so the final report and the file
        // length can be checked afterwards.
        var result = await new UpdateService().DownloadAsync(check.Info, new SyncProgress<int>(percents.Add));
        Assert.True(result.Ok, result.ErrorKey);
        Assert.Equal(100, percents[^1]);
        Assert.Equal(check.Info.FileSize, new FileInfo(result.Path!).Length);

        var tampered = check.Info with { Sha256 = new string('0', 64) };
        // When the expected hash is altered, the downloaded bytes fail the check and DownloadAsync
        // returns the update_verify_failed key instead of a path.
        Assert.Equal("update_verify_failed", (await new UpdateService().DownloadAsync(tampered, null)).ErrorKey);
    }
}
