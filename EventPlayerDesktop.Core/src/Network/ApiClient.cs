/*
 * Wraps the backend's HTTP API for login, registration, profile, bound devices, paid plans and
 * orders, sound labels and update checks, and turns each JSON reply into a result record. Every
 * call except DownloadBytesAsync goes through BuildRequest, which signs the timestamp, method,
 * path and body hash with HMAC-SHA256 and attaches the bearer Token when one is set. Token is
 * shared state: the login and register paths set it from a successful reply, and the device,
 * profile and order calls return a "log in first" result without sending anything while it is
 * blank. The public methods catch exceptions, including timeouts and cancellation, and return a
 * failed result carrying the exception message. Fields are read through lenient helpers, so a
 * missing or mistyped field becomes null, 0 or false instead of an error.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EventPlayerDesktop.Core.Update;
namespace EventPlayerDesktop.Core.Network;
/// <summary>
/// Holds one HttpClient and the current Token, so every request made through one instance shares
/// that login state.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Default backend root, used by EffectiveBaseUrl only when the environment variable is unset
    /// or empty.
    /// </summary>
    public const string BaseUrl = "https://eventplayer.example:5000";
    /// <summary>
    /// UTF-8 bytes of this value are the HMAC key in BuildRequest, so every X-Signature header
    /// depends on it.
    /// </summary>
    private const string SigningSecret = "YOUR_API_SIGNING_SECRET";
    /// <summary>
    /// Sent as appVersion only in the password-login, code-login and register bodies.
    /// </summary>
    private const string AppVersion = "0.1.0-pc";
    /// <summary>
    /// Hashes "machine|user" with SHA-256 and keeps the first 24 of 64 hex characters (12 bytes),
    /// lowercased. The value is the same on every run for the same machine and user name, and two
    /// users on one machine get two different ids.
    /// </summary>
    public string DeviceId { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}"))).Substring(0, 24).ToLowerInvariant();
    /// <summary>
    /// Set here only after a successful login or register parse and never reset by this class.
    /// BuildRequest reads it on every call.
    /// </summary>
    public string? Token { get; set; }
    public string DeviceName => Environment.MachineName;
    /// <summary>
    /// BaseAddress is read once, when the instance is built, so changing the environment variable
    /// later has no effect. Relative paths from BuildRequest resolve against it. Hitting the
    /// 12-second timeout throws, and the catch blocks turn that into a network-error result.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(EffectiveBaseUrl), Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>The backend in use: EP_API_BASE_URL when set (a stand-in or test server), else BaseUrl.</summary>
    public static string EffectiveBaseUrl
        => Environment.GetEnvironmentVariable("EP_API_BASE_URL") is { Length: > 0 } url ? url : BaseUrl;

    /// <summary>
    /// Logs in with a password and parses the reply inline, in the same way ParseLogin does. A
    /// non-success status returns the status code and raw body so callers can inspect them.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string account, string password, CancellationToken cancellationToken = default)
    {
        // The device fields let the server link this login to the same DeviceId and machine name
        // that ListDevicesAsync later reports.
        var body = JsonSerializer.Serialize(new { account, password, appVersion = AppVersion, deviceId = DeviceId, deviceName = DeviceName });
        try
        {
            using var request = BuildRequest(HttpMethod.Post, "/api/auth/login", body);
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // The message comes from the body's message, error or title field, falling back to
            // text such as "HTTP 401".
            if (!response.IsSuccessStatusCode)
                return new LoginResult(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), null, (int)response.StatusCode, text);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Both token and user must be present. Otherwise the result is a failure and Token
            // keeps its previous value.
            if (!root.TryGetProperty("token", out var tokenElement) || !root.TryGetProperty("user", out var user))
                return new LoginResult(false, "登录响应格式不正确", null);
            // A JSON null token becomes an empty string. A non-string token makes GetString throw,
            // and the catch reports it as a network error.
            var tokenText = tokenElement.GetString() ?? string.Empty;
            var session = new AccountSession(
                Token: tokenText,
                UserId: GetLong(user, "id"),
                Username: GetString(user, "username") ?? account,
                Nickname: GetString(user, "nickname"),
                Phone: GetString(user, "phone"),
                Email: GetString(user, "email"),
                IsPaid: GetBool(user, "isPaid"),
                ExpireDate: GetString(user, "expireDate"),
                UserCode: GetLong(user, "userCode"),
                PaymentType: GetString(user, "paymentType"),
                PaidAt: GetString(user, "paidAt"),
                AvatarUrl: GetString(user, "avatarUrl"));
            // Assigned only after the session is built, so a parse failure above leaves the old
            // Token in place.
            Token = tokenText;
            return new LoginResult(true, "登录成功", session);
        }
        catch (Exception ex) { return new LoginResult(false, $"网络错误：{ex.Message}", null); }
    }

    /// <summary>
    /// Has no Token guard, so it sends whatever Authorization BuildRequest adds. Ok follows the
    /// status code, and the message falls back to "HTTP 200" on a success with no message field.
    /// </summary>
    public async Task<AuthActionResult> DeleteAccountAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = BuildRequest(HttpMethod.Delete, "/api/auth/account");
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            return new AuthActionResult(response.IsSuccessStatusCode, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), (int)response.StatusCode, text);
        }
        catch (Exception ex) { return new AuthActionResult(false, $"网络错误：{ex.Message}"); }
    }

    /// <summary>
    /// Parameters left null are still serialized as JSON nulls with the default serializer options,
    /// so the server receives all three keys.
    /// </summary>
    public async Task<AuthActionResult> UpdateProfileAsync(string? nickname = null, string? phone = null, string? email = null, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new { nickname, phone, email });
        try
        {
            using var request = BuildRequest(HttpMethod.Put, "/api/auth/profile", body);
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            return new AuthActionResult(response.IsSuccessStatusCode, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), (int)response.StatusCode, text);
        }
        catch (Exception ex) { return new AuthActionResult(false, $"网络错误：{ex.Message}"); }
    }

    /// <summary>
    /// The image goes inline as a base64 string inside the signed JSON body, so the body hash
    /// covers the whole image text.
    /// </summary>
    public async Task<AuthActionResult> UploadAvatarAsync(string base64, CancellationToken cancellationToken = default)
        => await PostAuthAsync("/api/auth/avatar", new { avatarBase64 = base64 }, cancellationToken);

    /// <summary>
    /// Like the other thin wrappers, this returns PostAuthAsync's result unchanged.
    /// </summary>
    public async Task<AuthActionResult> SendCodeAsync(string target, string purpose, CancellationToken cancellationToken = default)
        => await PostAuthAsync("/api/auth/send-code", new { target, purpose }, cancellationToken);

    public async Task<AuthActionResult> CheckAccountAsync(string target, CancellationToken cancellationToken = default)
        => await PostAuthAsync("/api/auth/check-account", new { target }, cancellationToken);

    public async Task<AuthActionResult> VerifyCodeAsync(string target, string code, string purpose, CancellationToken cancellationToken = default)
        => await PostAuthAsync("/api/auth/verify-code", new { target, code, purpose }, cancellationToken);

    /// <summary>
    /// Code login sends the same device fields as LoginAsync but leaves the reply parsing to
    /// LoginRequestAsync and ParseLogin.
    /// </summary>
    public async Task<LoginResult> LoginWithCodeAsync(string account, string code, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new { account, code, appVersion = AppVersion, deviceId = DeviceId, deviceName = DeviceName });
        return await LoginRequestAsync(body, account, cancellationToken);
    }

    /// <summary>
    /// The two verified flags are sent exactly as the caller passes them. A successful reply is
    /// parsed as a login, so registering also sets Token.
    /// </summary>
    public async Task<LoginResult> RegisterAsync(string target, string password, string? nickname, string? phone, string? email, bool phoneVerified, bool emailVerified, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new { target, password, nickname, phone, email, phoneVerified, emailVerified, appVersion = AppVersion, deviceId = DeviceId, deviceName = DeviceName });
        try
        {
            using var request = BuildRequest(HttpMethod.Post, "/api/auth/register", body);
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new LoginResult(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), null, (int)response.StatusCode, text);
            // The fallback username is the registration target, for when the reply's user object
            // has no string username.
            return ParseLogin(text, target);
        }
        catch (Exception ex) { return new LoginResult(false, $"网络错误：{ex.Message}", null); }
    }

    public async Task<AuthActionResult> ResetPasswordAsync(string target, string code, string newPassword, CancellationToken cancellationToken = default)
        => await PostAuthAsync("/api/auth/reset-password", new { target, code, newPassword }, cancellationToken);

    /// <summary>
    /// Shared by code login. The body is already serialized, so the signed hash covers exactly what
    /// is sent.
    /// </summary>
    private async Task<LoginResult> LoginRequestAsync(string body, string account, CancellationToken cancellationToken)
    {
        try
        {
            using var request = BuildRequest(HttpMethod.Post, "/api/auth/login", body);
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new LoginResult(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), null, (int)response.StatusCode, text);
            return ParseLogin(text, account);
        }
        catch (Exception ex) { return new LoginResult(false, $"网络错误：{ex.Message}", null); }
    }

    /// <summary>
    /// JsonDocument.Parse throws on invalid JSON, and the caller's catch turns that into a
    /// network-error result.
    /// </summary>
    private LoginResult ParseLogin(string text, string fallbackAccount)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (!root.TryGetProperty("token", out var tokenElement) || !root.TryGetProperty("user", out var user))
            return new LoginResult(false, "登录响应格式不正确", null);
        var tokenText = tokenElement.GetString() ?? string.Empty;
        var session = new AccountSession(tokenText, GetLong(user, "id"), GetString(user, "username") ?? fallbackAccount, GetString(user, "nickname"), GetString(user, "phone"), GetString(user, "email"), GetBool(user, "isPaid"), GetString(user, "expireDate"), GetLong(user, "userCode"), GetString(user, "paymentType"), GetString(user, "paidAt"), GetString(user, "avatarUrl"));
        // Setting Token here is what makes later guarded calls send a bearer header.
        Token = tokenText;
        return new LoginResult(true, "登录成功", session);
    }

    /// <summary>
    /// Any 2xx status is reported as code 200, so a 201 reply appears as 200. Failures keep the
    /// real status code.
    /// </summary>
    private async Task<AuthActionResult> PostAuthAsync(string path, object body, CancellationToken cancellationToken)
    {
        try
        {
            using var request = BuildRequest(HttpMethod.Post, path, JsonSerializer.Serialize(body));
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            return response.IsSuccessStatusCode
                ? new AuthActionResult(true, ExtractMessage(text, "OK"), 200, text)
                : new AuthActionResult(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), (int)response.StatusCode, text);
        }
        catch (Exception ex) { return new AuthActionResult(false, $"网络错误：{ex.Message}"); }
    }

    /// <summary>
    /// Bypasses BuildRequest, so the request has no headers from it. An absolute url is fetched as
    /// is, and a relative one resolves against BaseAddress.
    /// </summary>
    public async Task<byte[]?> DownloadBytesAsync(string url, CancellationToken cancellationToken = default)
    {
        try
        {
            // Images are intentionally anonymous: no Authorization or signing headers are sent.
            using var response = await _http.GetAsync(url, cancellationToken);
            // A non-success status and any exception both yield null, so the caller cannot tell
            // them apart.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(cancellationToken) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The reply must be a bare JSON array. An object root, even one wrapping a list, is reported
    /// as a bad format.
    /// </summary>
    public async Task<DeviceListResult> ListDevicesAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(Token)) return new DeviceListResult(false, "请先登录", Array.Empty<BoundDevice>());
        try
        {
            using var request = BuildRequest(HttpMethod.Get, "/api/auth/devices");
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new DeviceListResult(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), Array.Empty<BoundDevice>());
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return new DeviceListResult(false, "设备列表格式不正确", Array.Empty<BoundDevice>());
            var devices = new List<BoundDevice>();
            // Each element is read leniently. A missing id becomes 0, and missing strings become
            // null.
            foreach (var item in doc.RootElement.EnumerateArray())
                devices.Add(new BoundDevice(GetLong(item, "id"), GetString(item, "deviceId"), GetString(item, "deviceName"), GetString(item, "boundAt")));
            return new DeviceListResult(true, "设备列表已刷新", devices);
        }
        catch (Exception ex) { return new DeviceListResult(false, $"网络错误：{ex.Message}", Array.Empty<BoundDevice>()); }
    }

    /// <summary>
    /// Takes the numeric id from a BoundDevice, not the hashed DeviceId string, and places it
    /// directly in the signed path.
    /// </summary>
    public async Task<(bool Ok, string Message)> RevokeDeviceAsync(long deviceId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(Token)) return (false, "请先登录");
        try
        {
            using var request = BuildRequest(HttpMethod.Delete, $"/api/auth/devices/{deviceId}");
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            return response.IsSuccessStatusCode ? (true, "设备已解绑") : (false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"));
        }
        catch (Exception ex) { return (false, $"网络错误：{ex.Message}"); }
    }

    /// <summary>
    /// Rebuilds a session from the profile while keeping the current Token, which this call does
    /// not change.
    /// </summary>
    public async Task<LoginResult> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(Token)) return new LoginResult(false, "请先登录", null);
        try
        {
            using var request = BuildRequest(HttpMethod.Get, "/api/auth/profile");
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new LoginResult(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), null, (int)response.StatusCode, text);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Accepts both {"user":{...}} and a flat user object at the root.
            var user = root.TryGetProperty("user", out var nested) ? nested : root;
            // Username falls back to "—" because this call has no typed account to fall back on.
            var session = new AccountSession(Token, GetLong(user, "id"), GetString(user, "username") ?? "—", GetString(user, "nickname"), GetString(user, "phone"), GetString(user, "email"), GetBool(user, "isPaid"), GetString(user, "expireDate"), GetLong(user, "userCode"), GetString(user, "paymentType"), GetString(user, "paidAt"), GetString(user, "avatarUrl"));
            return new LoginResult(true, "权益已刷新", session);
        }
        catch (Exception ex) { return new LoginResult(false, $"网络错误：{ex.Message}", null); }
    }

    /// <summary>
    /// Success needs only a 2xx status. outTradeNo is read at the top level and prepayId under
    /// "pay", and either may be null on success.
    /// </summary>
    public async Task<WechatOrderResult> CreateWechatOrderAsync(string plan, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(Token)) return new WechatOrderResult(false, "请先登录", null, null);
        try
        {
            var body = JsonSerializer.Serialize(new { plan });
            using var request = BuildRequest(HttpMethod.Post, "/api/pay/wechat/subscribe", body);
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new WechatOrderResult(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), null, null);
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var outTradeNo = GetString(root, "outTradeNo");
            string? prepayId = null;
            if (root.TryGetProperty("pay", out var pay)) prepayId = GetString(pay, "prepayId");
            return new WechatOrderResult(true, "订单已创建", outTradeNo, prepayId);
        }
        catch (Exception ex) { return new WechatOrderResult(false, $"网络错误：{ex.Message}", null, null); }
    }

    /// <summary>
    /// The trade number is escaped because it becomes part of the path, and the escaped form is the
    /// one that gets signed.
    /// </summary>
    public async Task<WechatOrderStatus> CheckWechatOrderAsync(string outTradeNo, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(Token)) return new WechatOrderStatus(false, "请先登录", false);
        try
        {
            using var request = BuildRequest(HttpMethod.Get, "/api/pay/wechat/order/" + Uri.EscapeDataString(outTradeNo));
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new WechatOrderStatus(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), false);
            using var doc = JsonDocument.Parse(text);
            // Ok with paid false means the order exists but is unpaid. Only JSON true or a string
            // like "true" counts as paid.
            var paid = GetBool(doc.RootElement, "isPaid");
            return new WechatOrderStatus(true, paid ? "支付成功，权益已到账" : "订单尚未支付", paid);
        }
        catch (Exception ex) { return new WechatOrderStatus(false, $"网络错误：{ex.Message}", false); }
    }

    /// <summary>
    /// Has no Token guard, but still sends a bearer header when Token is set. On failure the
    /// currency defaults to "CNY", with no plans.
    /// </summary>
    public async Task<PlansResult> GetPlansAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = BuildRequest(HttpMethod.Get, "/api/pay/wechat/plans");
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new PlansResult(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), "CNY", false, Array.Empty<PayPlan>());
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var currency = GetString(root, "currency") ?? "CNY";
            var autoRenew = GetBool(root, "autoRenewEnabled");
            var plans = new List<PayPlan>();
            // A missing or non-array plans field still gives a success with an empty list.
            if (root.TryGetProperty("plans", out var plansEl) && plansEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in plansEl.EnumerateArray())
                {
                    // Missing fields default to an empty plan name, mode "app" and amount 0 fen.
                    plans.Add(new PayPlan(
                        Plan: GetString(item, "plan") ?? string.Empty,
                        Mode: GetString(item, "mode") ?? "app",
                        AmountFen: GetLong(item, "amountFen"),
                        AmountText: GetString(item, "amountText") ?? string.Empty,
                        ProductId: GetString(item, "productId"),
                        UnavailableReason: GetString(item, "unavailableReason")));
                }
            }
            return new PlansResult(true, "档位已刷新", currency, autoRenew, plans);
        }
        catch (Exception ex) { return new PlansResult(false, $"网络错误：{ex.Message}", "CNY", false, Array.Empty<PayPlan>()); }
    }

    /// <summary>
    /// With since blank, all labels are requested. Otherwise the value is escaped into the query,
    /// and that query is included in the signed path.
    /// </summary>
    public async Task<SfxLabelsResult> GetSfxLabelsAsync(string? since = null, CancellationToken cancellationToken = default)
    {
        var path = string.IsNullOrWhiteSpace(since) ? "/api/sfx/labels" : "/api/sfx/labels?since=" + Uri.EscapeDataString(since);
        try
        {
            using var request = BuildRequest(HttpMethod.Get, path);
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new SfxLabelsResult(false, ExtractMessage(text, $"HTTP {(int)response.StatusCode}"), Array.Empty<SfxLabelItem>());
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var items = new List<SfxLabelItem>();
            if (root.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in itemsEl.EnumerateArray())
                {
                    var key = GetString(item, "fileKey");
                    // Items without a string fileKey are dropped, so the returned list can be
                    // shorter than the server's array.
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    items.Add(new SfxLabelItem(
                        FileKey: key,
                        FileName: GetString(item, "fileName"),
                        NameZhCn: GetString(item, "nameZhCN") ?? string.Empty,
                        NameZhTw: GetString(item, "nameZhTW") ?? string.Empty,
                        NameEn: GetString(item, "nameEn") ?? string.Empty,
                        SortOrder: (int)GetLong(item, "sortOrder")));
                }
            }
            // The revision may be null when the reply has no string revision. Callers can pass it
            // back as since on the next sync.
            return new SfxLabelsResult(true, "音效标识已同步", items, GetString(root, "revision"));
        }
        catch (Exception ex) { return new SfxLabelsResult(false, $"网络错误：{ex.Message}", Array.Empty<SfxLabelItem>()); }
    }

    /// <summary>
    /// The platform defaults to "windows" and is escaped into the query string.
    /// </summary>
    public async Task<UpdateCheckResult> CheckUpdateAsync(string platform = "windows", CancellationToken cancellationToken = default)
    {
        var path = "/api/app/latest?platform=" + Uri.EscapeDataString(platform);
        try
        {
            using var request = BuildRequest(HttpMethod.Get, path);
            using var response = await _http.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return UpdateCheckResult.Failure(ExtractMessage(text, $"HTTP {(int)response.StatusCode}"));
            var info = AppUpdateInfo.Parse(text);
            // A null from AppUpdateInfo.Parse is reported as a bad version format, not as a
            // network error.
            return info is null ? UpdateCheckResult.Failure("版本信息格式不正确") : UpdateCheckResult.Success(info);
        }
        catch (Exception ex) { return UpdateCheckResult.Failure($"网络错误：{ex.Message}"); }
    }

    /// <summary>
    /// Builds every signed request. Example: a GET to /api/auth/devices with no body signs
    /// "&lt;ms&gt;|GET|/api/auth/devices|", where the hash part is empty. The path is signed
    /// exactly as passed, query string included.
    /// </summary>
    private HttpRequestMessage BuildRequest(HttpMethod method, string path, string? body = null)
    {
        // Milliseconds since the Unix epoch, taken fresh for each request, so two identical calls
        // carry different signatures.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // Hashes the same UTF-8 string later placed in the content, so the hash matches the bytes
        // on the wire. Lowercase hex.
        var bodyHash = body is null ? string.Empty : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        var canonical = $"{timestamp}|{method.Method}|{path}|{bodyHash}";
        // A new keyed HMAC is created and disposed for each request.
        using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(SigningSecret));
        var signature = Convert.ToHexString(mac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("Accept", "application/json");
        request.Headers.Add("X-Timestamp", timestamp);
        request.Headers.Add("X-Signature", signature);
        // Left out when Token is null, empty or whitespace, so calls before login go out signed
        // but anonymous.
        if (!string.IsNullOrWhiteSpace(Token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // Requests without a body, such as GET and DELETE here, get no Content and no content
        // type.
        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>
    /// Tries message, then error, then title, and returns the first one whose value is a string.
    /// Example: {"error":"a","message":"b"} gives "b". An empty body, invalid JSON or an array root
    /// throws inside the try, which gives the fallback.
    /// </summary>
    private static string ExtractMessage(string json, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var name in new[] { "message", "error", "title" })
                if (doc.RootElement.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String)
                    return item.GetString() ?? fallback;
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Returns null for a missing property and for non-string values such as numbers or null.
    /// </summary>
    private static string? GetString(JsonElement element, string name)
        => element.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;

    /// <summary>
    /// Gives 0 for a missing property, a string such as "5", a fractional number or a value outside
    /// the long range. It throws when the element is not an object, and the caller's catch handles
    /// that.
    /// </summary>
    private static long GetLong(JsonElement element, string name)
        => element.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var value) ? value : 0;

    /// <summary>
    /// True only for JSON true or a string that bool.TryParse reads as true, such as "True". The
    /// number 1 and the string "yes" both give false.
    /// </summary>
    private static bool GetBool(JsonElement element, string name)
        => element.TryGetProperty(name, out var item) && (item.ValueKind == JsonValueKind.True || (item.ValueKind == JsonValueKind.String && bool.TryParse(item.GetString(), out var value) && value));
}
