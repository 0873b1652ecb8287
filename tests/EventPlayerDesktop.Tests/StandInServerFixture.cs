using System.Net;
using System.Net.Sockets;
using EventPlayer.StandInServer;
using Microsoft.AspNetCore.Builder;

namespace EventPlayerDesktop.Tests;

/// <summary>
/// Starts the stand-in backend/CDN (stubs/Server) in-process on a free loopback port and points
/// ApiClient and the pack installer at it through their EP_ settings. <see cref="Server"/> is the
/// instance itself, so a test can read codes or mark an order paid by calling it directly.
/// </summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public StandInServer Server { get; private set; } = null!;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _app = StandInServer.Build(["--urls", BaseUrl], Path.Combine(AppContext.BaseDirectory, "data"), out var server);
        Server = server;
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("EP_API_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("EP_SFX_CDN_BASE", BaseUrl + "/sfx");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }
}

[CollectionDefinition("stand-in server")]
public sealed class StandInServerCollection : ICollectionFixture<StandInServerFixture>;
