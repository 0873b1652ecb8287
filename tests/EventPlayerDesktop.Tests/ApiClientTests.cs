/*
 * Drives ApiClient directly against the shared server fixture, and against small loopback servers
 * from ServeAsync for replies the fixture does not give. It covers registration, login, profile,
 * devices, billing, sound-effect labels, the update check, request signing and the sound-effect
 * pack installer. RegisterAsync is shared with the view-model tests: it asks the server for a
 * code, verifies it and registers, so every caller starts with a new account. Tests that point the
 * client elsewhere set EP_API_BASE_URL or EP_SFX_CDN_BASE and restore the fixture's address in a
 * finally block, because environment variables are process-wide and later tests expect the
 * fixture.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using EventPlayerDesktop.Core.Network;
using EventPlayerDesktop.Core.SoundEffects;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace EventPlayerDesktop.Tests;

/// <summary>ApiClient and the pack installer against the stand-in backend and CDN.</summary>
[Collection("stand-in server")]
public class ApiClientTests(StandInServerFixture server)
{
    /// <summary>Registers a fresh account through the code flow and returns the logged-in client.</summary>
    internal static async Task<(ApiClient Api, string Account, LoginResult Login)> RegisterAsync(StandInServerFixture server, string password = "secret1")
    {
        var api = new ApiClient();
        var account = $"user{Guid.NewGuid():N}@example.test";
        // SendCode has to succeed before the server has a code that LastCode can return.
        Assert.True((await api.SendCodeAsync(account, "Register")).Ok);
        var code = server.Server.LastCode(account, "Register")!;
        Assert.True((await api.VerifyCodeAsync(account, code, "Register")).Ok);
        // The nickname "Nick" and the email given here are what the register test later reads back
        // from the session.
        var login = await api.RegisterAsync(account, password, "Nick", null, account, false, true);
        // login.Message explains a failed registration in the test output.
        Assert.True(login.Ok, login.Message);
        return (api, account, login);
    }

    /// <summary>A loopback server of the test's own that answers every GET with <paramref name="answer"/>.</summary>
    private static async Task<WebApplication> ServeAsync(Func<HttpRequest, IResult> answer)
    {
        // Port 0 lets the OS choose a free loopback port, which callers read back from Urls, and
        // logging at Warning keeps test output short.
        var app = WebApplication.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        // The catch-all route sends every GET path to one handler, so the handler decides from the
        // request what to return.
        app.MapGet("/{**path}", answer);
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task RegisterWithCodeThenLoginAndWrongPasswordIsRefused()
    {
        var (_, account, registered) = await RegisterAsync(server);
        Assert.Equal(("Nick", account), (registered.Session!.Nickname, registered.Session.Email));

        var api = new ApiClient();
        // The raw reply for an account that is already registered contains true.
        Assert.Contains("true", (await api.CheckAccountAsync(account)).Json);
        var wrong = await api.LoginAsync(account, "nope");
        Assert.Equal((false, 401, "账号或密码错误"), (wrong.Ok, wrong.Code, wrong.Message));
        // A refused login leaves Token null, and the next successful login sets it to the
        // session's token.
        Assert.Null(api.Token);
        var ok = await api.LoginAsync(account, "secret1");
        Assert.True(ok.Ok);
        Assert.Equal(ok.Session!.Token, api.Token);

        // Registering an address whose code was never verified is refused.
        var unverified = await new ApiClient().RegisterAsync("other@example.test", "secret1", null, null, null, false, true);
        Assert.False(unverified.Ok);
    }

    [Fact]
    public async Task ProfileUpdateKeepsTheFieldsItDoesNotSend()
    {
        var (api, account, _) = await RegisterAsync(server);
        // Only the nickname is sent; reading the email back proves the server kept the field that
        // was left out.
        Assert.True((await api.UpdateProfileAsync(nickname: "DJ Night")).Ok);
        var profile = await api.GetProfileAsync();
        Assert.Equal(("DJ Night", account), (profile.Session!.Nickname, profile.Session.Email));
    }

    [Fact]
    public async Task DevicesListAndRevokeAndTheLimitRefusesAThirdDevice()
    {
        var (api, account, _) = await RegisterAsync(server);
        // The registering client is already bound, so one seeded device brings the list to two.
        server.Server.SeedDevice(account, "other-pc", "Other PC");
        var devices = await api.ListDevicesAsync();
        Assert.Equal(2, devices.Devices.Count);

        var other = devices.Devices.Single(d => d.DeviceId == "other-pc");
        // RevokeDevice takes the server record's Id, not the DeviceId string.
        Assert.True((await api.RevokeDeviceAsync(other.Id)).Ok);
        Assert.Single((await api.ListDevicesAsync()).Devices);

        server.Server.SeedDevice(account, "pc-2", "PC 2");
        server.Server.SeedDevice(account, "pc-3", "PC 3");
        // Revoking this client's own binding leaves pc-2 and pc-3, so a login from a new client
        // hits the device limit.
        var self = (await api.ListDevicesAsync()).Devices.Single(d => d.DeviceId == api.DeviceId);
        Assert.True((await api.RevokeDeviceAsync(self.Id)).Ok);
        var refused = await new ApiClient().LoginAsync(account, "secret1");
        // The 403 reply's JSON carries a deviceManageToken, which the view model's device-limit
        // dialog depends on.
        Assert.Equal(403, refused.Code);
        Assert.Contains("deviceManageToken", refused.Json);
    }

    [Fact]
    public async Task PlansLoadAndAnOrderStaysUnpaidUntilBillingMarksIt()
    {
        var plans = await new ApiClient().GetPlansAsync();
        Assert.Equal(["weekly", "monthly", "yearly", "lifetime"], plans.Plans.Select(p => p.Plan));
        Assert.Equal(3800, plans.Plans[1].AmountFen);

        var (api, _, _) = await RegisterAsync(server);
        // A new order stays unpaid, and the profile's IsPaid changes only after MarkPaid sets the
        // order paid on the server.
        var order = await api.CreateWechatOrderAsync("monthly");
        Assert.True(order.Ok);
        var status = await api.CheckWechatOrderAsync(order.OutTradeNo);
        Assert.Equal((true, false), (status.Ok, status.IsPaid));
        Assert.False((await api.GetProfileAsync()).Session!.IsPaid);

        Assert.True(server.Server.MarkPaid(order.OutTradeNo));
        Assert.True((await api.CheckWechatOrderAsync(order.OutTradeNo)).IsPaid);
        Assert.True((await api.GetProfileAsync()).Session!.IsPaid);

        // A plan whose price the server leaves null reads as 0 fen instead of failing the list.
        await using var other = await ServeAsync(_ => Results.Text("""{"plans":[{"plan":"trial","amountFen":null}]}""", "application/json"));
        // ApiClient instances created from here use the one-off server's address; the finally
        // block restores the fixture's even if the call throws, and await using stops the one-off
        // server.
        Environment.SetEnvironmentVariable("EP_API_BASE_URL", other.Urls.First());
        try { plans = await new ApiClient().GetPlansAsync(); }
        finally { Environment.SetEnvironmentVariable("EP_API_BASE_URL", server.BaseUrl); }
        Assert.True(plans.Ok, plans.Message);
        Assert.Equal(0, Assert.Single(plans.Plans).AmountFen);
    }

    [Fact]
    public async Task LabelsSinceARevisionReturnOnlyWhatChanged()
    {
        // With no revision the full list comes back at revision "2"; asking since "1" returns only
        // the item that changed after it.
        var all = await new ApiClient().GetSfxLabelsAsync();
        Assert.Equal("2", all.Revision);
        Assert.Equal(3, all.Items.Count);
        Assert.Equal(("applause.wav", "掌声", "掌聲"), (all.Items[0].FileName, all.Items[0].NameZhCn, all.Items[0].NameZhTw));
        var since = await new ApiClient().GetSfxLabelsAsync("1");
        Assert.Equal("drumroll", Assert.Single(since.Items).FileKey);
    }

    [Fact]
    public async Task UpdateCheckReturnsTheLatestRelease()
    {
        var result = await new ApiClient().CheckUpdateAsync();
        Assert.True(result.Ok, result.Message);
        Assert.Equal((10100, "1.1.0"), (result.Info!.VersionCode, result.Info.VersionName));
        // An unrecognized argument makes the update check fail.
        Assert.False((await new ApiClient().CheckUpdateAsync("plan9")).Ok);
    }

    [Fact]
    public async Task RequestsWithoutAValidSignatureAreRejected()
    {
        // A plain HttpClient sends none of ApiClient's signature data, so the login is refused
        // with 401 whatever the body says.
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync($"{server.BaseUrl}/api/auth/login", new { account = "a", password = "b" });
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task PackInstallsResumesAndRefusesACorruptDownload()
    {
        // Installed files go to the target folder, and the .part download lives in the work
        // folder.
        var target = TestFiles.NewFolder();
        var work = TestFiles.NewFolder();
        // An existing file with different content; the installer's callback answers false, so the
        // file keeps "mine" and is counted as skipped.
        File.WriteAllText(Path.Combine(target, "airhorn.wav"), "mine");
        var states = new List<SoundEffectPackState>();
        var installer = new SoundEffectPackInstaller(existing => Task.FromResult(false));

        // A partial download is resumed with a Range request.
        using (var http = new HttpClient())
        {
            var zip = await http.GetByteArrayAsync($"{server.BaseUrl}/sfx/EventPlayer-SoundEffects-v1.zip");
            // Writing the first half of the real zip as .part makes the installer continue from
            // the midpoint.
            File.WriteAllBytes(Path.Combine(work, "EventPlayer-SoundEffects-v1.zip.part"), zip[..(zip.Length / 2)]);
        }
        var (copied, skipped) = await installer.InstallAsync(target, work, new SyncProgress<SoundEffectPackState>(states.Add));
        // The two new files are copied and the existing one is skipped.
        Assert.Equal((2, 1), (copied, skipped));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "airhorn.wav")));
        Assert.Contains(states, s => s is SoundEffectPackState.Downloading { Resumed: true });

        // Bytes that do not match the manifest's SHA-256 are refused and deleted.
        File.WriteAllBytes(Path.Combine(work, "EventPlayer-SoundEffects-v1.zip.part"), new byte[100_000]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync(TestFiles.NewFolder(), work));
        Assert.False(File.Exists(Path.Combine(work, "EventPlayer-SoundEffects-v1.zip.part")));
    }

    [Fact]
    public async Task AnErrorReplyKeepsThePartialDownloadAndFilesInASubfolderInstall()
    {
        // A 0.2 s WAV is zipped in memory under crowd/ to test entries in a subfolder.
        var wav = File.ReadAllBytes(TestFiles.WriteWav(Path.Combine(TestFiles.NewFolder(), "cheer.wav"), 0.2));
        using var buffer = new MemoryStream();
        // leaveOpen true keeps the buffer usable after the archive is disposed, and that disposal
        // writes the zip's central directory before ToArray reads it.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        using (var entry = zip.CreateEntry("crowd/cheer.wav").Open())
            entry.Write(wav);
        var bytes = buffer.ToArray();
        var available = false;
        // Any .json path gets a manifest that points the pack URL back at this server. The pack
        // itself is served with range support only once available is set, and until then it gets
        // 503.
        await using var cdn = await ServeAsync(request => request.Path.Value!.EndsWith(".json")
            ? Results.Json(new
            {
                packVersion = 1,
                pack = new { url = $"{request.Scheme}://{request.Host}/pack.zip", size = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) },
                files = new[] { new { fileName = "crowd/cheer.wav", sha256 = Convert.ToHexString(SHA256.HashData(wav)) } },
            })
            : available ? Results.File(bytes, "application/zip", enableRangeProcessing: true) : Results.StatusCode(503));
        var (target, work) = (TestFiles.NewFolder(), TestFiles.NewFolder());
        var part = Path.Combine(work, "EventPlayer-SoundEffects-v1.zip.part");
        // The first 100 bytes act as an earlier, interrupted download.
        File.WriteAllBytes(part, bytes[..100]);
        var installer = new SoundEffectPackInstaller(_ => Task.FromResult(true));
        Environment.SetEnvironmentVariable("EP_SFX_CDN_BASE", cdn.Urls.First());
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync(target, work));
            // The 503 status is in the thrown message, and the 100-byte partial file is kept so a
            // later attempt can resume.
            Assert.Contains("503", error.Message);
            Assert.Equal(100, new FileInfo(part).Length);

            available = true;
            // Once the pack is served, the install finishes: one file copied, none skipped, and it
            // is written under crowd/ in the target folder.
            Assert.Equal((1, 0), await installer.InstallAsync(target, work));
            Assert.Equal(wav, File.ReadAllBytes(Path.Combine(target, "crowd", "cheer.wav")));
        }
        finally { Environment.SetEnvironmentVariable("EP_SFX_CDN_BASE", server.BaseUrl + "/sfx"); }
    }
}
