// STAND-IN for the EventPlayer backend and CDN (see Program.cs): routes, signature check and the
// in-memory account store.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EventPlayer.StandInServer;

public sealed class StandInServer
{
    /// <summary>The signing secret the client signs with (its SigningSecret constant).</summary>
    public const string SigningSecret = "YOUR_API_SIGNING_SECRET";
    public const int DeviceLimit = 2;
    public const string PackName = "EventPlayer-SoundEffects-v1";

    private readonly object _gate = new();
    private readonly List<User> _users = [];
    private readonly Dictionary<string, long> _tokens = new();
    private readonly Dictionary<string, long> _manageTokens = new();
    private readonly Dictionary<(string Target, string Purpose), string> _codes = new();
    private readonly HashSet<string> _verified = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Order> _orders = new();
    private readonly ConcurrentDictionary<long, byte[]> _avatars = new();
    private long _nextId = 1;
    private readonly string _dataDir;
    private readonly byte[] _packZip;
    private readonly string _manifest;

    private StandInServer(string dataDir)
    {
        _dataDir = dataDir;
        (_packZip, _manifest) = BuildPack(Path.Combine(dataDir, "sfx"));
    }

    /// <summary>The last code sent to a target for a purpose (what the console shows).</summary>
    public string? LastCode(string target, string purpose)
    {
        lock (_gate)
            return _codes.GetValueOrDefault((target, purpose));
    }

    /// <summary>Binds a device to an account as if it had logged in elsewhere (for tests run in-process).</summary>
    public void SeedDevice(string account, string deviceId, string deviceName)
    {
        lock (_gate)
            Find(account)?.Devices.Add(new Device(_nextId++, deviceId, deviceName, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")));
    }

    public static WebApplication Build(string[] args, string dataDir) => Build(args, dataDir, out _);

    public static WebApplication Build(string[] args, string dataDir, out StandInServer server)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var s = server = new StandInServer(dataDir);

        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api") && !await s.SignatureValidAsync(context.Request))
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(new { message = "签名校验失败" });
                return;
            }
            await next();
        });

        app.MapPost("/api/auth/send-code", (JsonObject body) => s.SendCode(Text(body, "target"), Text(body, "purpose")));
        app.MapPost("/api/auth/check-account", (JsonObject body) => s.CheckAccount(Text(body, "target")));
        app.MapPost("/api/auth/verify-code", (JsonObject body) => s.VerifyCode(Text(body, "target"), Text(body, "code"), Text(body, "purpose")));
        app.MapPost("/api/auth/register", (JsonObject body, HttpRequest request) => s.Register(body, request));
        app.MapPost("/api/auth/login", (JsonObject body, HttpRequest request) => s.Login(body, request));
        app.MapPost("/api/auth/reset-password", (JsonObject body) => s.ResetPassword(Text(body, "target"), Text(body, "code"), Text(body, "newPassword")));
        app.MapGet("/api/auth/profile", (HttpRequest request) => s.WithUser(request, user => Results.Ok(new { user = s.UserJson(user, request) })));
        app.MapPut("/api/auth/profile", (JsonObject body, HttpRequest request) => s.WithUser(request, user => s.UpdateProfile(user, body)));
        app.MapPost("/api/auth/avatar", (JsonObject body, HttpRequest request) => s.WithUser(request, user => s.UploadAvatar(user, Text(body, "avatarBase64"), request)));
        app.MapGet("/avatars/{id:long}.png", (long id) => s._avatars.TryGetValue(id, out var png) ? Results.File(png, "image/png") : Results.NotFound());
        app.MapGet("/api/auth/devices", (HttpRequest request) => s.WithUser(request, user => Results.Ok(user.Devices.Select(DeviceJson)), allowManageToken: true));
        app.MapDelete("/api/auth/devices/{id:long}", (long id, HttpRequest request) => s.WithUser(request, user => s.RevokeDevice(user, id), allowManageToken: true));
        app.MapDelete("/api/auth/account", (HttpRequest request) => s.WithUser(request, s.DeleteAccount));
        app.MapGet("/api/pay/wechat/plans", () => Results.Text(File.ReadAllText(Path.Combine(dataDir, "plans.json")), "application/json"));
        app.MapPost("/api/pay/wechat/subscribe", (JsonObject body, HttpRequest request) => s.WithUser(request, user => s.Subscribe(user, Text(body, "plan"))));
        app.MapGet("/api/pay/wechat/order/{no}", (string no, HttpRequest request) => s.WithUser(request, user => s.OrderStatus(user, no)));
        app.MapGet("/api/sfx/labels", (string? since) => s.Labels(since));
        app.MapGet("/api/app/latest", (string? platform) => s.Latest(platform));
        app.MapGet("/downloads/{file}", (string file) =>
        {
            var path = Path.Combine(dataDir, "downloads", Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        });
        app.MapGet($"/sfx/{PackName}.manifest.json", (HttpRequest request) => Results.Text(s._manifest.Replace("{base}", BaseUrl(request)), "application/json"));
        app.MapGet($"/sfx/{PackName}.zip", () => Results.File(s._packZip, "application/zip", enableRangeProcessing: true));
        return app;
    }

    private sealed class User
    {
        public long Id;
        public long UserCode;
        public string Username = "";
        public string Password = "";
        public string? Nickname, Phone, Email, PaymentType, PaidAt, ExpireDate;
        public bool IsPaid;
        public List<Device> Devices = [];
    }

    private sealed record Device(long Id, string DeviceId, string DeviceName, string BoundAt);

    private sealed record Order(string OutTradeNo, long UserId, string Plan)
    {
        public bool IsPaid { get; set; }
    }

    private async Task<bool> SignatureValidAsync(HttpRequest request)
    {
        var timestamp = request.Headers["X-Timestamp"].ToString();
        var signature = request.Headers["X-Signature"].ToString();
        if (!long.TryParse(timestamp, out var ms) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) > 5 * 60 * 1000)
            return false;
        request.EnableBuffering();
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        request.Body.Position = 0;
        var bodyHash = buffer.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(buffer.ToArray())).ToLowerInvariant();
        var canonical = $"{timestamp}|{request.Method.ToUpperInvariant()}|{request.Path}{request.QueryString}|{bodyHash}";
        var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(SigningSecret), Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature));
    }

    private IResult WithUser(HttpRequest request, Func<User, IResult> action, bool allowManageToken = false)
    {
        var auth = request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : "";
        User? user;
        lock (_gate)
        {
            var id = _tokens.TryGetValue(token, out var uid) ? uid
                : allowManageToken && _manageTokens.TryGetValue(token, out var mid) ? mid : 0;
            user = _users.FirstOrDefault(u => u.Id == id);
        }
        return user is null ? Results.Json(new { message = "请先登录" }, statusCode: 401) : action(user);
    }

    private User? Find(string account)
        => _users.FirstOrDefault(u => string.Equals(u.Username, account, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.Phone, account, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.Email, account, StringComparison.OrdinalIgnoreCase));

    private IResult SendCode(string target, string purpose)
    {
        if (string.IsNullOrWhiteSpace(target))
            return Results.BadRequest(new { message = "请输入手机号或邮箱" });
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate)
            _codes[(target, purpose)] = code;
        Console.WriteLine($"[stand-in SMS/mail] code for {target} ({purpose}): {code}");
        return Results.Ok(new { message = "验证码已发送" });
    }

    private IResult CheckAccount(string target)
    {
        lock (_gate)
            return Results.Ok(new { exists = Find(target) is not null });
    }

    private bool TakeCode(string target, string code, string purpose)
    {
        if (_codes.TryGetValue((target, purpose), out var expected) && expected == code.Trim())
        {
            _codes.Remove((target, purpose));
            return true;
        }
        return false;
    }

    private IResult VerifyCode(string target, string code, string purpose)
    {
        lock (_gate)
        {
            if (!TakeCode(target, code, purpose))
                return Results.BadRequest(new { message = "验证码错误或已过期" });
            _verified.Add($"{purpose}|{target}");
            return Results.Ok(new { message = "验证通过" });
        }
    }

    private IResult Register(JsonObject body, HttpRequest request)
    {
        var target = Text(body, "target");
        var password = Text(body, "password");
        lock (_gate)
        {
            if (!_verified.Remove($"Register|{target}"))
                return Results.BadRequest(new { message = "请先完成验证码验证" });
            if (Find(target) is not null)
                return Results.Conflict(new { message = "该账号已注册" });
            if (password.Length < 6)
                return Results.BadRequest(new { message = "密码至少 6 位" });
            var id = _nextId++;
            var user = new User
            {
                Id = id, UserCode = 100000 + id, Username = target, Password = password,
                Nickname = NullIfBlank(Text(body, "nickname")), Phone = NullIfBlank(Text(body, "phone")), Email = NullIfBlank(Text(body, "email")),
            };
            _users.Add(user);
            return SignIn(user, body, request);
        }
    }

    private IResult Login(JsonObject body, HttpRequest request)
    {
        var account = Text(body, "account");
        lock (_gate)
        {
            var user = Find(account);
            if (user is null)
                return Results.NotFound(new { message = "账号不存在" });
            var ok = body["code"] is not null ? TakeCode(account, Text(body, "code"), "Login") : user.Password == Text(body, "password");
            if (!ok)
                return Results.Json(new { message = body["code"] is not null ? "验证码错误" : "账号或密码错误" }, statusCode: 401);
            return SignIn(user, body, request);
        }
    }

    /// <summary>Binds the device (past the limit: 403 with the devices and a manage token) and issues a token.</summary>
    private IResult SignIn(User user, JsonObject body, HttpRequest request)
    {
        var deviceId = Text(body, "deviceId");
        if (user.Devices.All(d => d.DeviceId != deviceId))
        {
            if (user.Devices.Count >= DeviceLimit)
            {
                var manage = Guid.NewGuid().ToString("N");
                _manageTokens[manage] = user.Id;
                return Results.Json(new { message = "登录设备数量已达上限", devices = user.Devices.Select(DeviceJson), deviceManageToken = manage }, statusCode: 403);
            }
            user.Devices.Add(new Device(_nextId++, deviceId, Text(body, "deviceName"), DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")));
        }
        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = user.Id;
        return Results.Ok(new { token, user = UserJson(user, request) });
    }

    private IResult ResetPassword(string target, string code, string newPassword)
    {
        lock (_gate)
        {
            var user = Find(target);
            if (user is null || !TakeCode(target, code, "ResetPassword"))
                return Results.BadRequest(new { message = "验证码错误或账号不存在" });
            user.Password = newPassword;
            return Results.Ok(new { message = "密码已重置，请重新登录" });
        }
    }

    private IResult UpdateProfile(User user, JsonObject body)
    {
        lock (_gate)
        {
            // Null fields are left as they are.
            if (body["nickname"] is not null) user.Nickname = Text(body, "nickname");
            if (body["phone"] is not null) user.Phone = Text(body, "phone");
            if (body["email"] is not null) user.Email = Text(body, "email");
        }
        return Results.Ok(new { message = "资料已更新" });
    }

    private IResult UploadAvatar(User user, string base64, HttpRequest request)
    {
        try
        {
            _avatars[user.Id] = Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return Results.BadRequest(new { message = "头像数据无效" });
        }
        return Results.Ok(new { message = "头像已更新", avatarUrl = $"{BaseUrl(request)}/avatars/{user.Id}.png" });
    }

    private IResult RevokeDevice(User user, long id)
    {
        lock (_gate)
            return user.Devices.RemoveAll(d => d.Id == id) > 0 ? Results.Ok(new { message = "设备已解绑" }) : Results.NotFound(new { message = "设备不存在" });
    }

    private IResult DeleteAccount(User user)
    {
        lock (_gate)
        {
            _users.Remove(user);
            foreach (var token in _tokens.Where(t => t.Value == user.Id).Select(t => t.Key).ToList())
                _tokens.Remove(token);
        }
        _avatars.TryRemove(user.Id, out _);
        return Results.Ok(new { message = "账号已注销" });
    }

    private IResult Subscribe(User user, string plan)
    {
        var no = $"EP{DateTime.UtcNow:yyyyMMddHHmmss}{RandomNumberGenerator.GetInt32(1000, 9999)}";
        lock (_gate)
            _orders[no] = new Order(no, user.Id, plan);
        return Results.Ok(new { outTradeNo = no, pay = new { prepayId = "standin_" + no } });
    }

    private IResult OrderStatus(User user, string no)
    {
        lock (_gate)
            return _orders.TryGetValue(no, out var order) && order.UserId == user.Id
                ? Results.Ok(new { outTradeNo = no, isPaid = order.IsPaid })
                : Results.NotFound(new { message = "订单不存在" });
    }

    /// <summary>Marks an order paid, as billing would; no route reaches it, only a test's own call (run in-process).</summary>
    public bool MarkPaid(string no)
    {
        lock (_gate)
        {
            if (!_orders.TryGetValue(no, out var order))
                return false;
            order.IsPaid = true;
            var user = _users.FirstOrDefault(u => u.Id == order.UserId);
            if (user is not null)
            {
                user.IsPaid = true;
                user.PaymentType = order.Plan == "lifetime" ? "lifetime" : "subscription";
                user.PaidAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                var expires = order.Plan switch
                {
                    "weekly" => DateTime.UtcNow.AddDays(7), "monthly" => DateTime.UtcNow.AddMonths(1),
                    "yearly" => DateTime.UtcNow.AddYears(1), _ => DateTime.UtcNow.AddYears(100),
                };
                user.ExpireDate = expires.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return true;
        }
    }

    private IResult Labels(string? since)
    {
        var items = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDir, "sfx-labels.json")))!["items"]!.AsArray();
        var from = int.TryParse(since, out var s) ? s : 0;
        var changed = items.Where(i => (int)i!["revision"]! > from).Select(i => i!.DeepClone()).ToArray();
        var revision = items.Max(i => (int)i!["revision"]!);
        return Results.Ok(new { revision = revision.ToString(), items = changed });
    }

    private IResult Latest(string? platform)
    {
        var latest = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDir, "latest.json")))!;
        if (!string.Equals((string?)latest["platform"], platform ?? "windows", StringComparison.OrdinalIgnoreCase))
            return Results.NotFound(new { message = "该平台暂无版本" });
        var file = Path.Combine(_dataDir, "downloads", (string)latest["file"]!);
        return Results.Ok(new
        {
            versionCode = (int)latest["versionCode"]!,
            versionName = (string?)latest["versionName"],
            downloadUrl = "/downloads/" + Path.GetFileName(file),
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(),
            fileSize = new FileInfo(file).Length,
            changelog = (string?)latest["changelog"],
            forceUpdate = (bool?)latest["forceUpdate"] ?? false,
        });
    }

    private object UserJson(User user, HttpRequest request) => new
    {
        id = user.Id, username = user.Username, nickname = user.Nickname, phone = user.Phone, email = user.Email,
        isPaid = user.IsPaid, expireDate = user.ExpireDate, userCode = user.UserCode, paymentType = user.PaymentType,
        paidAt = user.PaidAt, avatarUrl = _avatars.ContainsKey(user.Id) ? $"{BaseUrl(request)}/avatars/{user.Id}.png" : null,
    };

    private static object DeviceJson(Device d) => new { id = d.Id, deviceId = d.DeviceId, deviceName = d.DeviceName, boundAt = d.BoundAt };

    /// <summary>The zip of data/sfx and its manifest, whose url is filled in per request.</summary>
    private static (byte[] Zip, string Manifest) BuildPack(string folder)
    {
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).ToArray() : [];
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var file in files)
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
        var bytes = buffer.ToArray();
        var manifest = new
        {
            packVersion = 1,
            pack = new { url = "{base}/sfx/" + PackName + ".zip", size = bytes.LongLength, sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() },
            files = files.Select(f => new { fileName = Path.GetFileName(f), sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant() }),
        };
        return (bytes, JsonSerializer.Serialize(manifest));
    }

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static string Text(JsonObject body, string name) => body[name]?.GetValueKind() == JsonValueKind.String ? (string)body[name]! : "";

    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
