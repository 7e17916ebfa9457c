using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Settings;

namespace SyneNix.Tests;

/// <summary>The stand-in back end (stubs/CalbeTia.Stub) started in-process on a free loopback port, once for the test run.</summary>
public sealed class StandIn : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>Launcher settings pointing every back end at the stand-in.</summary>
    public LauncherSettings Settings => new()
    {
        FtApiBaseUrl = BaseUrl,
        SyneNixApiBaseUrl = BaseUrl,
        FtContentApiBaseUrl = BaseUrl,
        AllowCommunityMirrors = true,
        ResourceMirrorBaseUrl = BaseUrl + "/mirror/",
        FtPresenceWsUrl = BaseUrl.Replace("http://", "ws://") + "/presence/ws",
        FtTunnelApiBaseUrl = BaseUrl,
        ModrinthApiBaseUrl = BaseUrl + "/modrinth/v2",
        LauncherVersionManifestUrl = BaseUrl + "/updates/launcher",
    };

    public async ValueTask InitializeAsync()
    {
        _app = CalbeTia.Stub.StubServer.Build(["--port", "0"]);
        await _app.StartAsync();
        BaseUrl = _app.Services.GetService(typeof(IServer)) is IServer server
            ? server.Features.Get<IServerAddressesFeature>()!.Addresses.First()
            : throw new InvalidOperationException("The stand-in did not start.");
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }
}

/// <summary>Settings held in memory, as the launcher's settings service would hand them out.</summary>
public sealed class MemorySettings(LauncherSettings settings) : ISettingsService
{
    public LauncherSettings Current { get; private set; } = settings;

    public Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Current);

    public Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken)
    {
        Current = settings;
        return Task.CompletedTask;
    }
}

/// <summary>A fixed access token, as the signed-in account session would hand it out.</summary>
public sealed class FixedToken(string? token) : IAccessTokenProvider
{
    public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken) => Task.FromResult(token);
}
