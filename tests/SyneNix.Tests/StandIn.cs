/*
 * Hosts StubServer from CalbeTia.Stub inside the test process as an xUnit fixture through
 * IAsyncLifetime. InitializeAsync has to finish before Settings or MrpackAsync is used, because
 * both build URLs from BaseUrl, which stays empty until the server reports its address.
 * MemorySettings and FixedToken hand services their settings and an access token without disk or
 * sign-in state.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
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
    /// <summary>
    /// Null until InitializeAsync, and DisposeAsync skips it then.
    /// </summary>
    private WebApplication? _app;

    /// <summary>
    /// Empty until startup, then the first address the server is listening on.
    /// </summary>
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
        // Port 0 lets the system pick a free port; the actual one is read back after StartAsync.
        _app = CalbeTia.Stub.StubServer.Build(["--port", "0"]);
        await _app.StartAsync();
        // The bound address is only known once StartAsync has completed.
        BaseUrl = _app.Services.GetService(typeof(IServer)) is IServer server
            ? server.Features.Get<IServerAddressesFeature>()!.Addresses.First()
            : throw new InvalidOperationException("The stand-in did not start.");
    }

    /// <summary>A .mrpack "Two Mods" (Fabric, 1.20.1) of the stand-in's stub-core and pocket-map by their newest files,
    /// with <paramref name="extraFiles"/> after them.</summary>
    public async Task<string> MrpackAsync(string directory, params object[] extraFiles)
    {
        HttpClient http = new();
        List<object> files = [];
        // For each slug, the first file of the first listed version supplies the path, both
        // hashes, the download URL and the size of its index entry.
        foreach (string slug in new[] { "stub-core", "pocket-map" })
        {
            JsonElement file = (await http.GetFromJsonAsync<JsonElement>($"{BaseUrl}/modrinth/v2/project/{slug}/version"))[0].GetProperty("files")[0];
            files.Add(new
            {
                path = "mods/" + file.GetProperty("filename").GetString(),
                hashes = new
                {
                    sha1 = file.GetProperty("hashes").GetProperty("sha1").GetString(),
                    sha512 = file.GetProperty("hashes").GetProperty("sha512").GetString(),
                },
                downloads = new[] { file.GetProperty("url").GetString() },
                fileSize = file.GetProperty("size").GetInt64(),
            });
        }

        // The pack is written as two-mods.mrpack in the caller's directory, and its path is
        // returned.
        string pack = Path.Combine(directory, "two-mods.mrpack");
        await using FileStream stream = File.Create(pack);
        using ZipArchive zip = new(stream, ZipArchiveMode.Create);
        // The archive holds one index entry. The extra files follow the two mod entries unchanged,
        // so callers can add entries of any shape.
        await using Stream index = zip.CreateEntry("modrinth.index.json").Open();
        await JsonSerializer.SerializeAsync(index, new
        {
            formatVersion = 1,
            game = "minecraft",
            versionId = "1.0.0",
            name = "Two Mods",
            files = files.Concat(extraFiles),
            dependencies = new Dictionary<string, string> { ["minecraft"] = "1.20.1", ["fabric-loader"] = "0.15.11" },
        });
        return pack;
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
    /// <summary>
    /// Saving replaces Current, so later loads return the saved object itself.
    /// </summary>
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
    /// <summary>
    /// Returns the same token, which may be null, on every call.
    /// </summary>
    public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken) => Task.FromResult(token);
}
