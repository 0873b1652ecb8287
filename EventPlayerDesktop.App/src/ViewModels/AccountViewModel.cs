/*
 * Runs the account panel of an Avalonia desktop app: sign-in, a four-step registration wizard,
 * password reset, profile and contact editing, bound-device management and plan purchase, all
 * through one ApiClient. The private _session record is the source for every profile field. It is
 * restored from a session file at construction, replaced after login, registration or profile
 * refresh, written back to that file when a path is given, and cleared on logout.
 * NotifyProfileFields re-announces the properties derived from it. Most commands follow one
 * pattern: validate input, set IsBusy, await the API, clear IsBusy, then write either
 * AuthErrorText or new state. ApiClient.Token holds the login token, is swapped for a
 * device-management token when login hits the device limit, and is cleared on logout.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EventPlayerDesktop.Core.Network;
using EventPlayerDesktop.App.Localization;

namespace EventPlayerDesktop.App.ViewModels;

public partial class AccountViewModel : ObservableObject
{
    /// <summary>
    /// Every server call in this class goes through this client. Its Token property, set and
    /// cleared here, is what carries the signed-in state.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Null turns off persistence: LoadSession returns at once and every save or clear of the
    /// stored session is skipped.
    /// </summary>
    private readonly string? _sessionPath;
    /// <summary>
    /// Latest account data from login, registration, restore or profile refresh, or null when
    /// signed out. The computed profile texts read it on each access, so views only see a change
    /// after NotifyProfileFields.
    /// </summary>
    private AccountSession? _session;

    /// <summary>
    /// A missing session or a UserCode of 0 or below yields an empty string rather than a label
    /// with 0.
    /// </summary>
    public string UserCodeText => _session is { UserCode: > 0 }
        ? $"EP ID：{_session.UserCode}"
        : string.Empty;

    /// <summary>
    /// A phone that is blank or only whitespace counts as unbound. Past the check the value is
    /// known to be non-blank, which is why the null-forgiving operators follow.
    /// </summary>
    public string PhoneText => string.IsNullOrWhiteSpace(_session?.Phone) ? "未绑定" : _session!.Phone!;

    public string EmailText => string.IsNullOrWhiteSpace(_session?.Email) ? "未绑定" : _session!.Email!;

    /// <summary>
    /// The type is lower-cased before matching, so "Monthly" and "MONTHLY" hit the same arm. A null
    /// session, a null type or any unknown type falls to the last arm.
    /// </summary>
    public string PaymentTypeText => _session?.PaymentType?.ToLowerInvariant() switch
    {
        "weekly" => "周付",
        "monthly" => "月付",
        "yearly" => "年付",
        "lifetime" => "永久",
        _ => "未付费"
    };

    /// <summary>
    /// A new brush is built on each read. The color switches have arms only for monthly, yearly and
    /// lifetime, so a weekly plan gets the same colors as an unpaid account even though
    /// PaymentTypeText gives it its own label. Background and border below use the same keys.
    /// </summary>
    public IBrush PaymentTypeForeground => _session?.PaymentType?.ToLowerInvariant() switch
    {
        "monthly" => new SolidColorBrush(Color.Parse("#10B981")),
        "yearly" => new SolidColorBrush(Color.Parse("#A78BFA")),
        "lifetime" => new SolidColorBrush(Color.Parse("#FACC15")),
        _ => new SolidColorBrush(Color.Parse("#9090A8"))
    };

    public IBrush PaymentTypeBackground => _session?.PaymentType?.ToLowerInvariant() switch
    {
        "monthly" => new SolidColorBrush(Color.Parse("#1F10B981")),
        "yearly" => new SolidColorBrush(Color.Parse("#1F7C3AED")),
        "lifetime" => new SolidColorBrush(Color.Parse("#1FEAB308")),
        _ => new SolidColorBrush(Color.Parse("#1F6B7280"))
    };

    public IBrush PaymentTypeBorder => _session?.PaymentType?.ToLowerInvariant() switch
    {
        "monthly" => new SolidColorBrush(Color.Parse("#3310B981")),
        "yearly" => new SolidColorBrush(Color.Parse("#337C3AED")),
        "lifetime" => new SolidColorBrush(Color.Parse("#33EAB308")),
        _ => new SolidColorBrush(Color.Parse("#336B7280"))
    };

    /// <summary>
    /// Formatted the same way as the expiry date, through FormatDateOnly.
    /// </summary>
    public string PaidAtText => FormatDateOnly(_session?.PaidAt);

    /// <summary>
    /// Raw session values are exposed alongside the formatted texts and are notified together with
    /// them.
    /// </summary>
    public string? PaymentType => _session?.PaymentType;

    public string? ExpireDate => _session?.ExpireDate;

    /// <summary>
    /// Lifetime is matched without regard to case, like the switches above, and shows a fixed label
    /// instead of any stored expiry date.
    /// </summary>
    public string ExpireDateText => _session?.PaymentType?.Equals("lifetime", StringComparison.OrdinalIgnoreCase) == true
        ? "永久"
        : FormatDateOnly(_session?.ExpireDate);

    /// <summary>
    /// Parses with the invariant culture and treats a value without a zone as local time, then
    /// prints only year-month-day, so any time of day is dropped. Null, empty or unparsable input
    /// yields a dash.
    /// </summary>
    private static string FormatDateOnly(string? value) =>
        DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var date)
            ? date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : "—";

    /// <summary>
    /// Taken from the operating system on each read, not from the session.
    /// </summary>
    public string DeviceNameText => Environment.MachineName;

    /// <summary>
    /// The properties raised here have no backing fields of their own and are computed from
    /// _session or ProfileEditField. Call this after replacing or clearing _session, or bound views
    /// keep showing the previous account.
    /// </summary>
    private void NotifyProfileFields()
    {
        OnPropertyChanged(nameof(UserCodeText));
        OnPropertyChanged(nameof(PhoneText));
        OnPropertyChanged(nameof(EmailText));
        OnPropertyChanged(nameof(PaymentTypeText));
        OnPropertyChanged(nameof(PaymentTypeForeground));
        OnPropertyChanged(nameof(PaymentTypeBackground));
        OnPropertyChanged(nameof(PaymentTypeBorder));
        OnPropertyChanged(nameof(PaidAtText));
        OnPropertyChanged(nameof(ExpireDateText));
        OnPropertyChanged(nameof(PaymentType));
        OnPropertyChanged(nameof(ExpireDate));
        OnPropertyChanged(nameof(DeviceNameText));
        OnPropertyChanged(nameof(HasBoundPhone));
        OnPropertyChanged(nameof(HasBoundEmail));
        OnPropertyChanged(nameof(HasBoundTarget));
        OnPropertyChanged(nameof(IsProfileContactVerified));
    }

    /// <summary>
    /// The generated RegisterAvatarBitmap has no change hook, so HasRegisterAvatar is raised by
    /// hand after each assignment of the bitmap.
    /// </summary>
    public bool HasRegisterAvatar => RegisterAvatarBitmap is not null;
    public bool IsRegisterStep4 => IsRegisterPage && RegisterStep == 4;
    public string RegisterStepText => RegisterStep == 4 ? "STEP - 4，最后一步" : $"STEP - {RegisterStep}";
    /// <summary>
    /// Notified by hand whenever _generatedNickname is regenerated, since it reads that plain
    /// field.
    /// </summary>
    public string RegisterDefaultNicknameText => LocalizationService.Instance["reg_nickname_default_hint"] + _generatedNickname;

    /// <summary>
    /// Only "phone" and "email" count as contact edits that need a code. Any other
    /// ProfileEditField, "nickname" included, opens the nickname editor.
    /// </summary>
    public bool IsContactEdit => ProfileEditField is "phone" or "email";
    public bool IsContactEditOpen => IsProfileEditOpen && IsContactEdit;
    /// <summary>
    /// True when the contact being edited is already non-blank in the session. A non-contact field
    /// yields false.
    /// </summary>
    public bool IsProfileContactVerified => ProfileEditField switch
    {
        "phone" => !string.IsNullOrWhiteSpace(_session?.Phone),
        "email" => !string.IsNullOrWhiteSpace(_session?.Email),
        _ => false
    };
    public bool IsNicknameEditOpen => IsProfileEditOpen && !IsContactEdit;

    public bool HasAvatar => AvatarBitmap is not null;

    /// <summary>
    /// Gets the signed-in avatar. With no URL it draws an initial from the nickname, then the
    /// username, then DisplayName. Otherwise it downloads the image and decodes it. An empty
    /// download or a decode error returns without touching AvatarBitmap, so the previous image, or
    /// none, stays shown.
    /// </summary>
    private async Task LoadAvatarAsync()
    {
        var url = _session?.AvatarUrl;

        if (string.IsNullOrWhiteSpace(url))
        {
            AvatarBitmap = CreateInitialAvatar(_session?.Nickname ?? _session?.Username ?? DisplayName);
            return;
        }

        var bytes = await _api.DownloadBytesAsync(url);

        if (bytes is null || bytes.Length == 0)
        {
            return;
        }

        try
        {
            using var stream = new MemoryStream(bytes);

            // Setting AvatarBitmap fires OnAvatarBitmapChanged, which raises HasAvatar.
            AvatarBitmap = new Bitmap(stream);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// The most recent name from GenerateDefaultNickname. It is the fallback whenever
    /// RegisterNickname is blank and the text drawn into generated registration avatars.
    /// </summary>
    private string _generatedNickname = string.Empty;

    /// <summary>
    /// Simplified and traditional Chinese tables hold the same 20 prefixes and 20 suffixes in
    /// matching order; the UI language picks which pair is used.
    /// </summary>
    private static readonly string[] RegisterNicknamePrefixesZh = ["暮云墟", "星尘海", "夜荒屿", "幻尘境", "寒川渡", "沧澜岸", "烬光屿", "深空域", "雾归墟", "月沉谷", "梦遥境", "寂荒河", "朔风渚", "浮尘屿", "暝云涧", "陨星渚", "幽荒域", "碎光墟", "冷澜渡", "遥尘境"];
    private static readonly string[] RegisterNicknameSuffixesZh = ["碎音潮", "旧唱针", "幻节拍", "冷旋碟", "远余响", "轻音轨", "浅回声", "幽律鸣", "浪声纹", "微颤音", "老黑胶", "疾律波", "清鸣响", "虚幻调", "远余振", "漫音浪", "淡旋声", "晚回鸣", "迷碎拍", "幻声潮"];
    private static readonly string[] RegisterNicknamePrefixesZhTw = ["暮雲墟", "星塵海", "夜荒嶼", "幻塵境", "寒川渡", "滄瀾岸", "燼光嶼", "深空域", "霧歸墟", "月沉谷", "夢遙境", "寂荒河", "朔風渚", "浮塵嶼", "暝雲澗", "隕星渚", "幽荒域", "碎光墟", "冷瀾渡", "遙塵境"];
    private static readonly string[] RegisterNicknameSuffixesZhTw = ["碎音潮", "舊唱針", "幻節拍", "冷旋碟", "遠餘響", "輕音軌", "淺回聲", "幽律鳴", "浪聲紋", "微顫音", "老黑膠", "疾律波", "清鳴響", "虛幻調", "遠餘振", "漫音浪", "淡旋聲", "晚回鳴", "迷碎拍", "幻聲潮"];
    /// <summary>
    /// English tables of 20 prefixes and 20 suffixes, joined with no separator.
    /// </summary>
    private static readonly string[] RegisterNicknamePrefixesEn = ["Vinyl", "Beat", "Synth", "Phono", "Pulse", "Rift", "Decay", "Nocturne", "Cyan", "Lunar", "Void", "Retro", "Aether", "Static", "Turn", "Neon", "Fade", "Echo", "Spire", "Wavve"];
    private static readonly string[] RegisterNicknameSuffixesEn = ["Echo", "Vex", "Drift", "Mist", "Haze", "Tune", "Spin", "Vibe", "Beats", "Scratch", "Rhythm", "Flux", "Mix", "Dusk", "Tide", "Reverb", "Cord", "Drone", "Beat", "Ruin"];

    /// <summary>
    /// Picks one random prefix and one random suffix, giving 400 combinations per table pair, so
    /// two users can get the same name. "zh-TW", "zh-HK" or any code containing "Hant" uses the
    /// traditional tables; other "zh" codes use simplified; every other language uses English. For
    /// example, 星尘海 and 旧唱针 give "星尘海的旧唱针", while Neon and Drift give "NeonDrift".
    /// </summary>
    private string GenerateDefaultNickname()
    {
        var language = LocalizationService.Instance.Language;

        if (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            var traditional = language.Contains("TW", StringComparison.OrdinalIgnoreCase)
                || language.Contains("HK", StringComparison.OrdinalIgnoreCase)
                || language.Contains("Hant", StringComparison.OrdinalIgnoreCase);
            var prefixes = traditional ? RegisterNicknamePrefixesZhTw : RegisterNicknamePrefixesZh;
            var suffixes = traditional ? RegisterNicknameSuffixesZhTw : RegisterNicknameSuffixesZh;
            var prefix = prefixes[Random.Shared.Next(prefixes.Length)];
            var suffix = suffixes[Random.Shared.Next(suffixes.Length)];

            return prefix + "的" + suffix;
        }

        var prefixEn = RegisterNicknamePrefixesEn[Random.Shared.Next(RegisterNicknamePrefixesEn.Length)];
        var suffixEn = RegisterNicknameSuffixesEn[Random.Shared.Next(RegisterNicknameSuffixesEn.Length)];

        return prefixEn + suffixEn;
    }

    /// <summary>
    /// Login inputs. Account may be an email or a mobile number in any form NormalizeChinaMobile
    /// accepts.
    /// </summary>
    [ObservableProperty] private string account = string.Empty;
    [ObservableProperty] private string password = string.Empty;
    /// <summary>
    /// Page selectors for the auth panel. ShowLogin, ShowRegister and ShowResetPassword set all
    /// three at once so that one page is selected.
    /// </summary>
    [ObservableProperty] private bool isLoginPage = true;
    [ObservableProperty] private bool isRegisterPage;
    [ObservableProperty] private bool isResetPage;
    /// <summary>
    /// Wizard step from 1 to 4: account, code, password, then nickname and avatar.
    /// NextRegisterAsync raises it, BackRegister lowers it, and ShowRegister and
    /// FinalizeRegistration put it back to 1.
    /// </summary>
    [ObservableProperty] private int registerStep = 1;
    /// <summary>
    /// AgreeTerms gates login, and RegisterAgree gates step 1 of registration. They are separate
    /// checkboxes.
    /// </summary>
    [ObservableProperty] private bool agreeTerms;
    [ObservableProperty] private bool registerAgree;
    [ObservableProperty] private string registerAccount = string.Empty;
    [ObservableProperty] private string registerCode = string.Empty;
    [ObservableProperty] private string registerPassword = string.Empty;
    [ObservableProperty] private string registerConfirm = string.Empty;

    [ObservableProperty] private string registerNickname = string.Empty;
    [ObservableProperty] private Bitmap? registerAvatarBitmap;
    [ObservableProperty] private string resetAccount = string.Empty;
    [ObservableProperty] private string resetCode = string.Empty;
    [ObservableProperty] private string resetPassword = string.Empty;
    [ObservableProperty] private string resetConfirm = string.Empty;
    /// <summary>
    /// One message line shared by login, registration, reset, profile and dialog errors.
    /// AuthErrorIsError set to false marks it as information, such as a sent code, rather than an
    /// error.
    /// </summary>
    [ObservableProperty] private string authErrorText = string.Empty;
    [ObservableProperty] private bool authErrorIsError = true;
    /// <summary>
    /// Seconds left before another code may be requested. SendCodeAsync and SendProfileCodeAsync
    /// share it, so a code sent in one flow also holds back the other.
    /// </summary>
    [ObservableProperty] private int codeCountdown;
    [ObservableProperty] private bool isPasswordVisible;
    [ObservableProperty] private bool isRegisterPasswordVisible;
    [ObservableProperty] private bool isRegisterConfirmVisible;

    /// <summary>
    /// Devices the server listed when login was refused at the device limit. This list is kept
    /// apart from Devices, which belongs to the signed-in account.
    /// </summary>
    public ObservableCollection<BoundDeviceViewModel> DeviceLimitDevices { get; } = [];

    [ObservableProperty] private bool isDeviceLimitOpen;
    [ObservableProperty] private bool isDeleteAccountOpen;
    [ObservableProperty] private bool isRegistrationSuccessOpen;
    [ObservableProperty] private bool isDeviceManageOpen;
    [ObservableProperty] private bool isProfileEditOpen;
    /// <summary>
    /// ProfileEditField names the field being edited, ProfileEditValue holds its draft text, and
    /// ProfileEditCode holds the verification code for contact edits. EditProfile sets all of them.
    /// </summary>
    [ObservableProperty] private string profileEditField = string.Empty;
    [ObservableProperty] private string profileEditValue = string.Empty;
    [ObservableProperty] private string profileEditTitle = string.Empty;
    [ObservableProperty] private string profileEditCode = string.Empty;
    [ObservableProperty] private Bitmap? avatarBitmap;
    /// <summary>
    /// Credentials kept when login is refused for the device limit, so RevokeLimitDeviceAsync can
    /// repeat the login after devices are freed. The account is stored already normalized.
    /// </summary>
    private string _pendingLoginAccount = string.Empty;
    private string _pendingLoginPassword = string.Empty;

    [ObservableProperty] private string statusText = "登录后同步权益/设备";
    [ObservableProperty] private bool isLoggedIn;
    [ObservableProperty] private bool isPaid;
    [ObservableProperty] private string displayName = string.Empty;
    [ObservableProperty] private string entitlementText = "未登录";
    /// <summary>
    /// The guard most commands check to refuse a second request while one is outstanding.
    /// LoadPlansAsync, RefreshProfileAsync and the two WeChat order commands do not read it.
    /// </summary>
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string deviceStatus = LocalizationService.Instance["device_list_not_loaded"];

    /// <summary>
    /// Both collections are cleared and refilled on each load, by LoadDevicesAsync and
    /// LoadPlansAsync respectively.
    /// </summary>
    public ObservableCollection<BoundDeviceViewModel> Devices { get; } = [];
    public ObservableCollection<PayPlanViewModel> Plans { get; } = [];

    /// <summary>
    /// SelectedPlan and CurrentOrderNo tie the purchase flow together. SelectPlan clears the order
    /// number, and CreateWechatOrderAsync stores the new one for CheckWechatOrderAsync.
    /// </summary>
    [ObservableProperty] private PayPlanViewModel? selectedPlan;
    [ObservableProperty] private string paymentStatus = "选择档位后创建订单";
    [ObservableProperty] private string plansStatus = "档位未加载";
    [ObservableProperty] private string? currentOrderNo;

    /// <summary>
    /// Restores any saved session first, so the token is already in the client before anything else
    /// runs. Plans then load in the background whether or not a session exists, and the returned
    /// task is discarded.
    /// </summary>
    public AccountViewModel(ApiClient api, string? sessionPath = null)
    {
        _api = api;
        _sessionPath = sessionPath;
        LoadSession();
        _ = LoadPlansAsync();
    }

    /// <summary>
    /// Restores a stored login: puts the token into the client, marks the user signed in, fills the
    /// entitlement text from the raw ExpireDate string, then starts the device list and a profile
    /// refresh in the background. No path or nothing stored leaves the signed-out defaults in
    /// place.
    /// </summary>
    private void LoadSession()
    {
        if (_sessionPath is null)
        {
            return;
        }

        var session = AccountSessionStore.Load(_sessionPath);

        if (session is null)
        {
            return;
        }

        _session = session;
        // The token must be in place before LoadDevicesAsync and RefreshProfileAsync below, which
        // use the same client.
        _api.Token = session.Token;
        IsLoggedIn = true;
        IsPaid = session.IsPaid;
        DisplayName = session.Nickname ?? session.Username;

        EntitlementText = session.IsPaid
            ? ("付费用户 · 到期 " + (session.ExpireDate ?? "—"))
            : "免费用户";

        StatusText = "已恢复登录会话";
        NotifyProfileFields();
        OnPropertyChanged(nameof(IsLoggedOutText));
        // IsBusy is still false here, so LoadDevicesAsync runs. The avatar is only loaded when
        // RefreshProfileAsync succeeds, because that method calls LoadAvatarAsync.
        _ = LoadDevicesAsync();
        _ = RefreshProfileAsync();
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        if (!AgreeTerms)
        {
            AuthErrorText = LocalizationService.Instance["login_agree_required"];
            AuthErrorIsError = true;
            return;
        }

        if (IsBusy || string.IsNullOrWhiteSpace(Account) || string.IsNullOrWhiteSpace(Password))
        {
            AuthErrorText = LocalizationService.Instance["auth_error_enter_account_password"];
            AuthErrorIsError = true;
            return;
        }

        IsBusy = true;
        StatusText = "登录中…";
        AuthErrorText = string.Empty;

        var result = await _api.LoginAsync(NormalizeAccount(Account), Password);

        // IsBusy is cleared before branching so that LoadDevicesAsync started by ApplyLogin, and
        // any device-limit handling, are not turned away as busy.
        IsBusy = false;

        if (!result.Ok || result.Session is null)
        {
            // Only a 403 whose body has both a device list and a manage token opens the
            // device-limit dialog. Any other 403 falls through to the plain message.
            if (result.Code == 403 && TryApplyDeviceLimit(result.Json))
            {
                return;
            }

            AuthErrorText = result.Message;
            AuthErrorIsError = true;
            StatusText = result.Message;

            return;
        }

        ApplyLogin(result);
    }

    /// <summary>
    /// Adopts a session returned by registration and persists it, then jumps to step 4 with a
    /// freshly generated nickname and initial avatar. It also sends that nickname to the server in
    /// the background, and SaveGeneratedNicknameAsync discards any failure. IsLoggedIn is not set
    /// here.
    /// </summary>
    private void ApplyRegisterSession(LoginResult result)
    {
        if (result.Session is null)
        {
            return;
        }

        _session = result.Session;
        _api.Token = result.Session.Token;
        DisplayName = result.Session.Nickname ?? result.Session.Username;

        if (_sessionPath is not null)
        {
            AccountSessionStore.Save(_sessionPath, result.Session);
        }

        NotifyProfileFields();

        _generatedNickname = GenerateDefaultNickname();

        OnPropertyChanged(nameof(RegisterDefaultNicknameText));

        RegisterNickname = _generatedNickname;

        RegisterAvatarBitmap = CreateInitialAvatar(_generatedNickname);
        OnPropertyChanged(nameof(HasRegisterAvatar));

        RegisterStep = 4;
        _ = SaveGeneratedNicknameAsync(_generatedNickname);
    }

    /// <summary>
    /// The returned result is not inspected, and any exception is discarded, so a failed update
    /// leaves no message.
    /// </summary>
    private async Task SaveGeneratedNicknameAsync(string nickname)
    {
        try
        {
            await _api.UpdateProfileAsync(nickname: nickname);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Set only by SetRegisterAvatar. FinishRegistrationAsync uploads the registration avatar only
    /// when this is true, so generated initial avatars are never sent. PrepareRegisterStep3,
    /// UseDefaultRegistrationAsync and Logout reset it.
    /// </summary>
    private bool _hasCustomRegisterAvatar;

    /// <summary>
    /// Takes an image picked on step 4 and marks it for upload when registration finishes.
    /// </summary>
    public void SetRegisterAvatar(Bitmap bitmap)
    {
        _hasCustomRegisterAvatar = true;
        RegisterAvatarBitmap = bitmap;
        OnPropertyChanged(nameof(HasRegisterAvatar));
    }

    [RelayCommand]
    private async Task FinishRegistrationAsync()
    {
        if (IsBusy)
        {
            return;
        }

        if (!CheckRegisterPasswords())
        {
            return;
        }

        if (_session is null)
        {
            var account = RegisterAccount.Trim();
            var phone = NormalizeChinaMobile(account);
            var email = IsEmail(account) ? account : null;
            var nickname = string.IsNullOrWhiteSpace(RegisterNickname) ? _generatedNickname : RegisterNickname.Trim();

            IsBusy = true;

            var result = await _api.RegisterAsync(
                phone ?? account,
                RegisterPassword,
                nickname,
                phone,
                email,
                phone is not null,
                email is not null);

            IsBusy = false;

            if (!result.Ok || result.Session is null)
            {
                AuthErrorText = result.Message;
                AuthErrorIsError = true;
                return;
            }

            // Adopting puts the new token in the client, so the avatar upload and profile update
            // below act on the new account.
            AdoptRegisterSession(result.Session);
        }

        // A blank nickname field falls back to the generated name, the same rule used when the
        // account was created.
        var submittedNickname = string.IsNullOrWhiteSpace(RegisterNickname)
            ? _generatedNickname
            : RegisterNickname.Trim();

        // Ensures a bitmap exists for display. It is only uploaded when the user picked it, as
        // checked next.
        if (RegisterAvatarBitmap is null)
        {
            RegisterAvatarBitmap = CreateInitialAvatar(submittedNickname);
        }

        if (_hasCustomRegisterAvatar && RegisterAvatarBitmap is not null)
        {
            using var stream = new MemoryStream();

            RegisterAvatarBitmap.Save(stream);

            var uploadResult = await _api.UploadAvatarAsync(Convert.ToBase64String(stream.ToArray()));

            if (!uploadResult.Ok)
            {
                AuthErrorText = uploadResult.Message;
                AuthErrorIsError = true;
                return;
            }
        }

        // This is empty only when both RegisterNickname and _generatedNickname are blank, and then
        // no profile update is sent.
        if (submittedNickname.Length > 0)
        {
            var profileResult = await _api.UpdateProfileAsync(nickname: submittedNickname);

            if (!profileResult.Ok)
            {
                AuthErrorText = profileResult.Message;
                AuthErrorIsError = true;
                return;
            }

            // Keeps the local session in line with the new nickname without another fetch.
            // FinalizeRegistration starts a full refresh anyway.
            _session = _session is null ? null : _session with { Nickname = submittedNickname };
            DisplayName = submittedNickname;
        }

        FinalizeRegistration();
    }

    /// <summary>
    /// Stores the new session's token and persists it, like ApplyRegisterSession, but without the
    /// step-4 setup. IsLoggedIn waits for FinalizeRegistration.
    /// </summary>
    private void AdoptRegisterSession(AccountSession session)
    {
        _session = session;
        _api.Token = session.Token;
        DisplayName = session.Nickname ?? session.Username;

        if (_sessionPath is not null)
        {
            AccountSessionStore.Save(_sessionPath, session);
        }

        NotifyProfileFields();
        OnPropertyChanged(nameof(IsLoggedOutText));
    }

    [RelayCommand]
    private async Task SkipRegistrationAsync()
    {
        await FinishRegistrationAsync();
    }

    [RelayCommand]
    private async Task UseDefaultRegistrationAsync()
    {
        RegisterNickname = _generatedNickname;
        _hasCustomRegisterAvatar = false;
        RegisterAvatarBitmap = CreateInitialAvatar(_generatedNickname);
        OnPropertyChanged(nameof(HasRegisterAvatar));
        AuthErrorText = string.Empty;
        await FinishRegistrationAsync();
    }

    /// <summary>
    /// Moves from the wizard to the signed-in state. Setting IsLoggedIn flips the panel to the
    /// profile through OnIsLoggedInChanged. The step goes back to 1 for the next visit, the success
    /// dialog opens, and devices and profile load in the background.
    /// </summary>
    private void FinalizeRegistration()
    {
        IsLoggedIn = true;
        IsRegisterPage = false;
        IsLoginPage = true;
        RegisterStep = 1;

        IsRegistrationSuccessOpen = true;
        _ = LoadDevicesAsync();
        _ = RefreshProfileAsync();
    }

    [RelayCommand]
    private void CloseRegistrationSuccess() => IsRegistrationSuccessOpen = false;

    [RelayCommand]
    private void ShowLogin()
    {
        IsLoginPage = true;
        IsRegisterPage = false;
        IsResetPage = false;
        AuthErrorText = string.Empty;
    }

    [RelayCommand]
    private void ShowRegister()
    {
        IsLoginPage = false;
        IsRegisterPage = true;
        IsResetPage = false;
        RegisterStep = 1;
        AuthErrorText = string.Empty;
    }

    [RelayCommand]
    private void OpenDeleteAccount() => IsDeleteAccountOpen = true;

    [RelayCommand]
    private void CloseDeleteAccount() => IsDeleteAccountOpen = false;

    [RelayCommand]
    private async Task ConfirmDeleteAccountAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        var result = await _api.DeleteAccountAsync();
        IsBusy = false;

        if (!result.Ok)
        {
            IsDeleteAccountOpen = false;
            AuthErrorText = result.Message;
            AuthErrorIsError = true;
            return;
        }

        IsDeleteAccountOpen = false;
        Logout();
        ShowLogin();
    }

    [RelayCommand]
    private void ShowResetPassword()
    {
        IsLoginPage = false;
        IsRegisterPage = false;
        IsResetPage = true;
        ResetAccount = _session?.Phone ?? _session?.Email ?? Account;
        AuthErrorText = string.Empty;
    }

    [RelayCommand]
    private void BackRegister()
    {
        if (RegisterStep > 1)
        {
            RegisterStep--;
            AuthErrorText = string.Empty;
            return;
        }

        ShowLogin();
    }

    [RelayCommand]
    private async Task NextRegisterAsync()
    {
        if (IsBusy)
        {
            return;
        }

        AuthErrorText = string.Empty;

        if (RegisterStep == 1)
        {
            var account = RegisterAccount.Trim();

            if (string.IsNullOrWhiteSpace(account))
            {
                SetAuthError("auth_error_enter_account");
                return;
            }

            // Accepts anything IsEmail matches or an 11-digit mainland mobile; any other phone
            // format gets the region error.
            if (!IsEmail(account) && NormalizeChinaMobile(account) is null)
            {
                SetAuthError("auth_error_phone_region");
                return;
            }

            if (!RegisterAgree)
            {
                SetAuthError("auth_error_agree_required");
                return;
            }

            IsBusy = true;

            // The reply is read by CheckAccountExists. A reply without a boolean "exists" counts
            // as a free account.
            var exists = await _api.CheckAccountAsync(NormalizeAccount(account));

            IsBusy = false;

            if (!exists.Ok)
            {
                AuthErrorText = exists.Message;
                AuthErrorIsError = true;
                return;
            }

            if (CheckAccountExists(exists.Json))
            {
                SetAuthError("reg_account_exists");
                return;
            }

            RegisterStep = 2;
        }
        else if (RegisterStep == 2)
        {
            if (string.IsNullOrWhiteSpace(RegisterCode))
            {
                SetAuthError("auth_error_enter_code");
                return;
            }

            IsBusy = true;

            // The purpose string has to match the one SendCodeAsync uses on the register page.
            var result = await _api.VerifyCodeAsync(NormalizeAccount(RegisterAccount), RegisterCode.Trim(), "Register");

            IsBusy = false;

            if (!result.Ok)
            {
                AuthErrorText = result.Message;
                AuthErrorIsError = true;
                return;
            }

            // Generates defaults for steps 3 and 4 before the step changes.
            PrepareRegisterStep3();
        }
        else if (RegisterStep == 3)
        {
            // The password is checked here and again on finishing; the account itself is created
            // when step 4 finishes.
            if (CheckRegisterPasswords())
            {
                RegisterStep = 4;
            }
        }
    }

    /// <summary>
    /// A password needs at least 6 characters, counted as UTF-16 code units, and must equal the
    /// confirmation. Both step 3 and FinishRegistrationAsync call this check.
    /// </summary>
    private bool CheckRegisterPasswords()
    {
        if (RegisterPassword.Length < 6)
        {
            SetAuthError("auth_error_password_short");
            return false;
        }

        if (RegisterPassword != RegisterConfirm)
        {
            SetAuthError("auth_error_password_mismatch");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs each time step 2 is verified, so going back and verifying again replaces any nickname
    /// or avatar chosen earlier. RegisterStep is set last so that views see the new defaults on
    /// step 3.
    /// </summary>
    private void PrepareRegisterStep3()
    {
        _generatedNickname = GenerateDefaultNickname();

        _hasCustomRegisterAvatar = false;

        RegisterNickname = _generatedNickname;

        RegisterAvatarBitmap = CreateInitialAvatar(_generatedNickname);

        OnPropertyChanged(nameof(RegisterDefaultNicknameText));
        OnPropertyChanged(nameof(HasRegisterAvatar));

        AuthErrorText = string.Empty;
        RegisterStep = 3;
    }

    /// <summary>
    /// A loose test that only needs an '@' and a '.' somewhere, in any order: "a.b@c" and "x@y."
    /// both pass.
    /// </summary>
    private static bool IsEmail(string value) => value.Contains('@') && value.Contains('.');

    /// <summary>
    /// Mobiles come back in "+86" form; emails and anything else come back only trimmed.
    /// </summary>
    private static string NormalizeAccount(string value)
    {
        var account = value.Trim();

        return NormalizeChinaMobile(account) ?? account;
    }

    private static string? NormalizeChinaMobile(string value)
    {
        var account = value.Trim();

        if (account.StartsWith('+'))
        {
            account = account[1..];
        }

        if (account.StartsWith("86", StringComparison.Ordinal))
        {
            account = account[2..];
        }

        return account.Length == 11 && account.All(char.IsDigit) && account[0] is '1'
            ? "+86" + account
            : null;
    }

    private void SetAuthError(string key)
    {
        AuthErrorText = LocalizationService.Instance[key];
        AuthErrorIsError = true;
    }

    /// <summary>
    /// Returns true only for a JSON object whose "exists" property is true. Blank text, bad JSON or
    /// a non-boolean value all yield false, as the catch turns GetBoolean's exception into false.
    /// </summary>
    private static bool CheckAccountExists(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);

            return doc.RootElement.TryGetProperty("exists", out var exists) && exists.GetBoolean();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the 403 body. It needs both a "devices" property and a non-blank "deviceManageToken".
    /// When both are present, it swaps the client token for the manage token so that revocations
    /// work before login, keeps the credentials, fills DeviceLimitDevices and opens the dialog. Any
    /// parse error returns false, so LoginAsync shows the plain message.
    /// </summary>
    private bool TryApplyDeviceLimit(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);

            if (!doc.RootElement.TryGetProperty("devices", out var devices)
                || !doc.RootElement.TryGetProperty("deviceManageToken", out var token))
            {
                return false;
            }

            var manageToken = token.GetString();

            if (string.IsNullOrWhiteSpace(manageToken))
            {
                return false;
            }

            _api.Token = manageToken;
            _pendingLoginAccount = NormalizeAccount(Account);
            _pendingLoginPassword = Password;

            DeviceLimitDevices.Clear();

            foreach (var item in devices.EnumerateArray())
            {
                // A device with no numeric "id" gets 0, and the local device id is left null, so no
                // entry in this list is ever marked as the current machine.
                var model = new BoundDevice(
                    item.TryGetProperty("id", out var id) && id.ValueKind == System.Text.Json.JsonValueKind.Number ? id.GetInt64() : 0,
                    null,
                    item.TryGetProperty("deviceName", out var name) ? name.GetString() : null,
                    item.TryGetProperty("boundAt", out var boundAt) ? boundAt.GetString() : null);

                DeviceLimitDevices.Add(new BoundDeviceViewModel(model, false));
            }

            IsDeviceLimitOpen = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    [RelayCommand]
    private async Task RevokeLimitDeviceAsync(BoundDeviceViewModel? device)
    {
        if (device is null || IsBusy)
        {
            return;
        }

        IsBusy = true;

        var (ok, message) = await _api.RevokeDeviceAsync(device.Device.Id);

        IsBusy = false;

        if (!ok)
        {
            AuthErrorText = message;
            AuthErrorIsError = true;
            return;
        }

        DeviceLimitDevices.Remove(device);

        if (DeviceLimitDevices.Count >= 2)
        {
            return;
        }

        IsDeviceLimitOpen = false;
        _api.Token = null;

        Account = _pendingLoginAccount;
        Password = _pendingLoginPassword;

        // LoginAsync runs its checks again. AgreeTerms was already true for the first attempt, and
        // another device-limit 403 would reopen the dialog.
        await LoginAsync();
    }

    [RelayCommand]
    private void CloseDeviceLimit()
    {
        IsDeviceLimitOpen = false;
        _api.Token = null;
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        if (IsBusy || CodeCountdown > 0)
        {
            return;
        }

        // The reset page and, when signed in, the change-password dialog send a "ResetPassword"
        // code to the reset account; the register page sends a "Register" code to the
        // registration account.
        var resetting = IsResetPage || IsLoggedIn;
        var account = resetting ? NormalizeAccount(ResetAccount) : NormalizeAccount(RegisterAccount);

        // Checked after normalization, so an input of only spaces is caught here.
        if (string.IsNullOrWhiteSpace(account))
        {
            SetAuthError("auth_error_enter_account");
            return;
        }

        IsBusy = true;
        AuthErrorText = string.Empty;

        var purpose = resetting ? "ResetPassword" : "Register";
        var result = await _api.SendCodeAsync(account, purpose);

        IsBusy = false;

        if (!result.Ok)
        {
            AuthErrorText = result.Message;
            AuthErrorIsError = true;
            return;
        }

        AuthErrorText = LocalizationService.Instance["auth_code_sent"];
        AuthErrorIsError = false;

        // Starts a 300-second cooldown; RunCountdownAsync counts it down.
        CodeCountdown = 300;
        _ = RunCountdownAsync();
    }

    /// <summary>
    /// Counts down once a second until zero, and each decrement fires OnCodeCountdownChanged. Both
    /// send commands refuse while the count is above zero, so only one loop runs at a time.
    /// </summary>
    private async Task RunCountdownAsync()
    {
        while (CodeCountdown > 0)
        {
            await Task.Delay(1000);
            CodeCountdown--;
        }
    }

    /// <summary>
    /// For example, 42 shows "42s", and 0 shows the localized get-code label.
    /// </summary>
    public string CodeButtonText => CodeCountdown > 0 ? $"{CodeCountdown}s" : LocalizationService.Instance["auth_get_code"];

    public bool CanSendCode => CodeCountdown == 0;


    /// <summary>
    /// '\0' turns masking off so the password shows as typed; otherwise each character is shown as
    /// ●.
    /// </summary>
    public char PasswordChar => IsPasswordVisible ? '\0' : '●';

    [RelayCommand]
    private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

    /// <summary>
    /// Shows the account in normalized form, so a mobile appears with its +86 prefix.
    /// </summary>
    public string RegisterStep2Hint => LocalizationService.Instance.Format("reg_step2_hint", NormalizeAccount(RegisterAccount));

    public bool HasBoundPhone => !string.IsNullOrWhiteSpace(_session?.Phone);

    public bool HasBoundEmail => !string.IsNullOrWhiteSpace(_session?.Email);

    public bool HasBoundTarget => HasBoundPhone || HasBoundEmail;

    /// <summary>
    /// A radio pair over one field. Setting either one to true selects its method and syncs the
    /// target, while setting false is ignored, so unchecking the other button changes nothing.
    /// </summary>
    public bool IsPhoneMethod
    {
        get => !_useEmailMethod;
        set
        {
            if (value)
            {
                _useEmailMethod = false;
                SyncVerifyTarget();
            }
        }
    }

    public bool IsEmailMethod
    {
        get => _useEmailMethod;
        set
        {
            if (value)
            {
                _useEmailMethod = true;
                SyncVerifyTarget();
            }
        }
    }

    private bool _useEmailMethod;

    /// <summary>
    /// The chosen contact of the signed-in account, or empty when that contact is unbound or no one
    /// is signed in.
    /// </summary>
    private string CurrentResetTarget => _useEmailMethod
        ? _session?.Email ?? string.Empty
        : _session?.Phone ?? string.Empty;

    public string MaskedTarget
    {
        get
        {
            var t = CurrentResetTarget;

            if (string.IsNullOrWhiteSpace(t))
            {
                return string.Empty;
            }

            if (_useEmailMethod)
            {
                var atIndex = t.IndexOf('@');

                if (atIndex > 1)
                {
                    return t[..1] + "******" + t[atIndex..];
                }

                return t;
            }

            if (t.Length <= 8)
            {
                return t;
            }

            return t[..6] + "******" + t[^2..];
        }
    }

    /// <summary>
    /// Copies the chosen contact into ResetAccount only when the account has some bound contact,
    /// then raises both method flags and the mask.
    /// </summary>
    private void SyncVerifyTarget()
    {
        if (HasBoundTarget)
        {
            ResetAccount = CurrentResetTarget;
        }

        OnPropertyChanged(nameof(IsPhoneMethod));
        OnPropertyChanged(nameof(IsEmailMethod));
        OnPropertyChanged(nameof(MaskedTarget));
    }

    /// <summary>
    /// Defaults to the phone method unless only an email is bound, and clears earlier inputs. With
    /// no bound contact at all, the reset account falls back to the session values or the login
    /// field.
    /// </summary>
    public void PrepareChangePasswordDialog()
    {
        _useEmailMethod = !HasBoundPhone && HasBoundEmail;
        AuthErrorText = string.Empty;
        ResetCode = string.Empty;
        ResetPassword = string.Empty;
        ResetConfirm = string.Empty;
        SyncVerifyTarget();

        if (!HasBoundTarget)
        {
            ResetAccount = _session?.Phone ?? _session?.Email ?? Account;
        }
    }

    [RelayCommand]
    private async Task ResetPasswordAsync()
    {
        if (ResetPassword.Length < 6)
        {
            SetAuthError("auth_error_password_short");
            return;
        }

        if (ResetPassword != ResetConfirm)
        {
            SetAuthError("auth_error_password_mismatch");
            return;
        }

        if (string.IsNullOrWhiteSpace(ResetCode))
        {
            SetAuthError("auth_error_enter_code");
            return;
        }

        IsBusy = true;

        var result = await _api.ResetPasswordAsync(NormalizeAccount(ResetAccount), ResetCode.Trim(), ResetPassword);

        IsBusy = false;
        AuthErrorText = result.Message;
        AuthErrorIsError = !result.Ok;

        if (result.Ok)
        {
            // ShowLogin clears AuthErrorText, so the success message is written again after it.
            ShowLogin();
            AuthErrorText = result.Message;
            AuthErrorIsError = false;
        }
    }

    /// <summary>
    /// Applies a successful login: closes any device-limit dialog, adopts the session, starts
    /// loading the avatar, fills the entitlement text and clears all password inputs. It then
    /// persists the session and loads devices.
    /// </summary>
    private void ApplyLogin(LoginResult result)
    {
        if (result.Session is null)
        {
            return;
        }

        IsLoggedIn = true;
        IsDeviceLimitOpen = false;
        _session = result.Session;
        NotifyProfileFields();
        _ = LoadAvatarAsync();
        IsPaid = result.Session.IsPaid;
        DisplayName = result.Session.Nickname ?? result.Session.Username;
        EntitlementText = result.Session.IsPaid
            ? "付费用户 · 到期 " + (result.Session.ExpireDate ?? "—")
            : "免费用户";

        StatusText = result.Message;
        Password = string.Empty;
        RegisterPassword = string.Empty;
        RegisterConfirm = string.Empty;

        if (_sessionPath is not null)
        {
            AccountSessionStore.Save(_sessionPath, result.Session);
        }

        OnPropertyChanged(nameof(IsLoggedOutText));
        _ = LoadDevicesAsync();
    }

    [RelayCommand]
    private async Task LoadDevicesAsync()
    {
        if (!IsLoggedIn || IsBusy)
        {
            return;
        }

        IsBusy = true;

        var result = await _api.ListDevicesAsync();

        IsBusy = false;

        var localDeviceId = _api.DeviceId;

        DeviceStatus = result.Message;

        Devices.Clear();

        foreach (var device in result.Devices)
        {
            Devices.Add(new BoundDeviceViewModel(
                device,
                string.Equals(device.DeviceId, localDeviceId, StringComparison.OrdinalIgnoreCase)));
        }

        // On success the server message is replaced by the localized count, for example the format
        // filled with 3 for three devices.
        DeviceStatus = result.Ok
            ? LocalizationService.Instance.Format("device_count_format", Devices.Count)
            : result.Message;
    }

    [RelayCommand]
    private async Task RevokeDeviceAsync(BoundDeviceViewModel? device)
    {
        if (device is null || IsBusy)
        {
            return;
        }

        IsBusy = true;
        var (ok, message) = await _api.RevokeDeviceAsync(device.Device.Id);
        IsBusy = false;
        DeviceStatus = message;

        if (ok)
        {
            Devices.Remove(device);
        }
    }

    [RelayCommand]
    private async Task LoadPlansAsync()
    {
        var result = await _api.GetPlansAsync();

        PlansStatus = result.Message;

        Plans.Clear();

        foreach (var plan in result.Plans)
        {
            Plans.Add(new PayPlanViewModel(plan));
        }

        PlansStatus = result.Ok ? $"{Plans.Count} 个档位 · {result.Currency}" : result.Message;
    }

    [RelayCommand]
    private async Task RefreshProfileAsync()
    {
        if (!IsLoggedIn)
        {
            StatusText = "请先登录";
            return;
        }

        var result = await _api.GetProfileAsync();

        if (!result.Ok || result.Session is null)
        {
            StatusText = result.Message;
            return;
        }

        _session = result.Session;
        NotifyProfileFields();
        _ = LoadAvatarAsync();
        IsPaid = result.Session.IsPaid;
        DisplayName = result.Session.Nickname ?? result.Session.Username;

        EntitlementText = result.Session.IsPaid
            ? "付费用户 · 到期 " + (result.Session.ExpireDate ?? "—")
            : "免费用户";

        StatusText = result.Message;

        if (_sessionPath is not null)
        {
            AccountSessionStore.Save(_sessionPath, result.Session);
        }
    }

    [RelayCommand]
    private void EditProfile(string field)
    {
        ProfileEditField = field;
        ProfileEditTitle = field switch
        {
            "nickname" => "昵称",
            "phone" => "手机号",
            "email" => "邮箱",
            _ => "修改"
        };

        ProfileEditValue = field switch
        {
            "nickname" => _session?.Nickname ?? string.Empty,
            "phone" => _session?.Phone ?? string.Empty,
            "email" => _session?.Email ?? string.Empty,
            _ => string.Empty
        };

        ProfileEditCode = string.Empty;
        IsProfileEditOpen = true;
    }

    [RelayCommand]
    private void CloseProfileEdit() => IsProfileEditOpen = false;

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        if (IsContactEdit)
        {
            // A blank value and a blank code both give the enter-code message.
            if (string.IsNullOrWhiteSpace(ProfileEditValue) || string.IsNullOrWhiteSpace(ProfileEditCode))
            {
                SetAuthError("auth_error_enter_code");
                return;
            }

            IsBusy = true;

            var verify = await _api.VerifyCodeAsync(
                NormalizeAccount(ProfileEditValue),
                ProfileEditCode.Trim(),
                "Login");

            IsBusy = false;

            if (!verify.Ok)
            {
                AuthErrorText = verify.Message;
                AuthErrorIsError = true;
                return;
            }
        }

        IsBusy = true;

        var result = await _api.UpdateProfileAsync(
            nickname: ProfileEditField == "nickname" ? ProfileEditValue.Trim() : null,
            phone: ProfileEditField == "phone" ? NormalizeAccount(ProfileEditValue) : null,
            email: ProfileEditField == "email" ? ProfileEditValue.Trim() : null);

        IsBusy = false;

        if (!result.Ok)
        {
            AuthErrorText = result.Message;
            AuthErrorIsError = true;
            return;
        }

        IsProfileEditOpen = false;

        await RefreshProfileAsync();
    }

    [RelayCommand]
    private async Task SendProfileCodeAsync()
    {
        if (IsBusy || CodeCountdown > 0 || string.IsNullOrWhiteSpace(ProfileEditValue))
        {
            return;
        }

        IsBusy = true;

        var result = await _api.SendCodeAsync(NormalizeAccount(ProfileEditValue), "Login");

        IsBusy = false;

        if (!result.Ok)
        {
            AuthErrorText = result.Message;
            AuthErrorIsError = true;
            return;
        }

        AuthErrorText = LocalizationService.Instance["auth_code_sent"];
        AuthErrorIsError = false;
        CodeCountdown = 300;
        _ = RunCountdownAsync();
    }

    public async Task SetAvatarAsync(string path)
    {
        try
        {
            await SetAvatarBitmapAsync(new Bitmap(path));
        }
        catch (Exception ex)
        {
            AuthErrorText = ex.Message;
            AuthErrorIsError = true;
        }
    }

    public async Task SetAvatarBitmapAsync(Bitmap bitmap)
    {
        try
        {
            AvatarBitmap = bitmap;
            OnPropertyChanged(nameof(HasAvatar));

            using var stream = new MemoryStream();

            bitmap.Save(stream);

            var base64 = Convert.ToBase64String(stream.ToArray());
            var result = await _api.UploadAvatarAsync(base64);

            if (result.Ok)
            {
                await RefreshProfileAsync();
                return;
            }

            AuthErrorText = result.Message;
            AuthErrorIsError = true;
        }
        catch (Exception ex)
        {
            AuthErrorText = ex.Message;
            AuthErrorIsError = true;
        }
    }

    [RelayCommand]
    private void OpenDeviceManage()
    {
        IsDeviceManageOpen = true;
        _ = LoadDevicesAsync();
    }

    [RelayCommand]
    private void CloseDeviceManage() => IsDeviceManageOpen = false;

    [RelayCommand]
    private void SelectPlan(PayPlanViewModel? plan)
    {
        SelectedPlan = plan;
        CurrentOrderNo = null;
        PaymentStatus = plan is null ? "选择档位后创建订单" : $"已选择 {plan.Title} · {plan.PriceText}";
    }

    [RelayCommand]
    private async Task CreateWechatOrderAsync()
    {
        if (!IsLoggedIn)
        {
            PaymentStatus = "请先登录";
            return;
        }

        if (SelectedPlan is null)
        {
            PaymentStatus = "请选择档位";
            return;
        }

        var result = await _api.CreateWechatOrderAsync(SelectedPlan.Plan.Plan);
        PaymentStatus = result.Message;

        if (!result.Ok)
        {
            return;
        }

        CurrentOrderNo = result.OutTradeNo;
        PaymentStatus = string.IsNullOrWhiteSpace(result.OutTradeNo) switch
        {
            true => "订单已创建，但未返回订单号",
            false => $"订单 {result.OutTradeNo} 已创建；PC 收银台尚未接入，请在官网/微信完成支付"
        };
    }

    [RelayCommand]
    private async Task CheckWechatOrderAsync()
    {
        if (string.IsNullOrWhiteSpace(CurrentOrderNo))
        {
            PaymentStatus = "没有待查询订单";
            return;
        }

        var result = await _api.CheckWechatOrderAsync(CurrentOrderNo);
        PaymentStatus = result.Message;

        if (result.Ok && result.IsPaid)
        {
            await RefreshProfileAsync();
        }
    }

    [RelayCommand]
    private void OpenPurchasePage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://eventplayer.example",
                UseShellExecute = true
            });
            PlansStatus = "已打开官网，请在官网完成支付";
        }
        catch (Exception ex)
        {
            PlansStatus = "无法打开浏览器：" + ex.Message;
        }
    }

    [RelayCommand]
    private void Logout()
    {
        _api.Token = null;
        _session = null;
        _hasCustomRegisterAvatar = false;
        AvatarBitmap = null;
        NotifyProfileFields();
        IsLoggedIn = false;
        IsPaid = false;
        DisplayName = string.Empty;
        EntitlementText = "未登录";
        StatusText = "已退出登录";
        Devices.Clear();
        DeviceStatus = LocalizationService.Instance["device_list_not_loaded"];

        if (_sessionPath is not null)
        {
            AccountSessionStore.Clear(_sessionPath);
        }

        OnPropertyChanged(nameof(IsLoggedOutText));
    }

    /// <summary>
    /// Hooks generated by CommunityToolkit for the matching [ObservableProperty] fields. Each one
    /// re-raises the computed properties that depend on that field.
    /// </summary>
    partial void OnIsLoginPageChanged(bool value)
    {
        OnPropertyChanged(nameof(AuthTitle));
        OnPropertyChanged(nameof(PanelTitle));
    }

    /// <summary>
    /// Step visibility depends on both IsRegisterPage and RegisterStep, so changes to either must
    /// raise the step flags.
    /// </summary>
    partial void OnIsRegisterPageChanged(bool value)
    {
        OnPropertyChanged(nameof(AuthTitle));
        OnPropertyChanged(nameof(PanelTitle));
        OnPropertyChanged(nameof(PanelTitleFontSize));
        OnPropertyChanged(nameof(PanelWidth));
        OnPropertyChanged(nameof(IsRegisterStep1));
        OnPropertyChanged(nameof(IsRegisterStep2));
        OnPropertyChanged(nameof(IsRegisterStep3));
        OnPropertyChanged(nameof(IsRegisterStep4));
        OnPropertyChanged(nameof(RegisterStepText));
    }

    partial void OnIsResetPageChanged(bool value)
    {
        OnPropertyChanged(nameof(AuthTitle));
        OnPropertyChanged(nameof(PanelTitle));
        OnPropertyChanged(nameof(IsAuthPagesVisible));
        OnPropertyChanged(nameof(IsProfileVisible));
    }

    partial void OnRegisterStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsRegisterStep1));
        OnPropertyChanged(nameof(IsRegisterStep2));
        OnPropertyChanged(nameof(IsRegisterStep3));
        OnPropertyChanged(nameof(IsRegisterStep4));
        OnPropertyChanged(nameof(RegisterStepText));
    }

    partial void OnRegisterAccountChanged(string value)
    {
        OnPropertyChanged(nameof(RegisterStep2Hint));
    }

    /// <summary>
    /// Keeps the button label and its enabled state in step with each tick of the countdown.
    /// </summary>
    partial void OnCodeCountdownChanged(int value)
    {
        OnPropertyChanged(nameof(CodeButtonText));
        OnPropertyChanged(nameof(CanSendCode));
    }

    partial void OnIsPasswordVisibleChanged(bool value) => OnPropertyChanged(nameof(PasswordChar));

    partial void OnIsProfileEditOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsContactEditOpen));
        OnPropertyChanged(nameof(IsNicknameEditOpen));
    }

    /// <summary>
    /// The contact-edit flags depend on the field name as well as on IsProfileEditOpen, so both
    /// hooks raise them.
    /// </summary>
    partial void OnProfileEditFieldChanged(string value)
    {
        OnPropertyChanged(nameof(IsContactEdit));
        OnPropertyChanged(nameof(IsContactEditOpen));
        OnPropertyChanged(nameof(IsNicknameEditOpen));
        OnPropertyChanged(nameof(IsProfileContactVerified));
    }

    partial void OnAvatarBitmapChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(HasAvatar));
    }

    /// <summary>
    /// PanelWidth, TopButtonSize and TopIconSize are constants, but they are raised here as well.
    /// </summary>
    partial void OnIsLoggedInChanged(bool value)
    {
        OnPropertyChanged(nameof(PanelTitle));
        OnPropertyChanged(nameof(PanelTitleFontSize));
        OnPropertyChanged(nameof(PanelWidth));
        OnPropertyChanged(nameof(IsAuthPagesVisible));
        OnPropertyChanged(nameof(IsProfileVisible));
        OnPropertyChanged(nameof(TopButtonSize));
        OnPropertyChanged(nameof(TopIconSize));
    }

    /// <summary>
    /// Draws a 240-pixel square at 96 DPI with a flat fill and the first character centered in
    /// 110-point white text. A blank name falls back to "E". GetNextTextElement keeps a surrogate
    /// pair or combining sequence whole, and the case is kept: "星尘海的旧唱针" draws 星 and "NeonDrift"
    /// draws N. Centering subtracts the measured text size, so x = (240 − width) / 2.
    /// </summary>
    private static Bitmap CreateInitialAvatar(string nickname)
    {
        const int size = 240;
        var name = string.IsNullOrWhiteSpace(nickname) ? "E" : nickname.Trim();

        var initial = System.Globalization.StringInfo.GetNextTextElement(name);
        var accent = Color.Parse("#4D4D4D");
        var background = new SolidColorBrush(accent);
        var visual = new RenderTargetBitmap(new PixelSize(size, size), new Vector(96, 96));

        using (var context = visual.CreateDrawingContext())
        {
            context.FillRectangle(background, new Rect(0, 0, size, size));

            var text = new FormattedText(
                initial,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Normal),
                110,
                Brushes.White);

            context.DrawText(
                text,
                new Point((size - text.Width) / 2, (size - text.Height) / 2));
        }

        return visual;
    }

    /// <summary>
    /// Login takes precedence, then reset; any other state shows the register title.
    /// </summary>
    public string AuthTitle => IsLoginPage
        ? LocalizationService.Instance["auth_login"]
        : IsResetPage
            ? LocalizationService.Instance["auth_reset_password"]
            : LocalizationService.Instance["auth_register"];

    /// <summary>
    /// The reset page keeps the auth title even while signed in, so the change-password view is not
    /// labeled as the profile.
    /// </summary>
    public string PanelTitle => IsLoggedIn && !IsResetPage ? LocalizationService.Instance["profile_title"] : AuthTitle;

    /// <summary>
    /// These two flags are exact opposites, so either the auth pages or the profile is shown, never
    /// both.
    /// </summary>
    public bool IsAuthPagesVisible => !IsLoggedIn || IsResetPage;

    public bool IsProfileVisible => IsLoggedIn && !IsResetPage;

    /// <summary>
    /// 20 when signed in or registering, 22 otherwise.
    /// </summary>
    public double PanelTitleFontSize => IsLoggedIn || IsRegisterPage ? 20 : 22;

    public double PanelWidth => 380;

    public bool IsRegisterStep1 => IsRegisterPage && RegisterStep == 1;

    public bool IsRegisterStep2 => IsRegisterPage && RegisterStep == 2;

    public bool IsRegisterStep3 => IsRegisterPage && RegisterStep == 3;

    public string IsLoggedOutText => IsLoggedIn ? "已登录" : "未登录";

    public double TopButtonSize => 48;

    public double TopIconSize => 48;
}
