/*
 * Drives ServerConnectService with small in-file implementations of the manifest, token and
 * launcher services. A real JsonInstanceManagerService on a fresh data root holds one 1.20.1
 * fabric build. The manifest lists two servers with the same address and game that differ only in
 * whether joining is allowed. Connecting to each of them and to an unlisted key yields the denial
 * code with the manifest's reason, the not-found code, and one launch of the created build aimed
 * at host:port. The unused manifest and launcher members throw NotSupportedException.
 */
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launcher;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Launcher;
using SyneNix.Core.Services.Launching;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Services.Minecraft.Servers;

namespace SyneNix.Tests.Infrastructure;

public sealed class ServerConnectServiceTests
{
    [Fact]
    public async Task OnlyAnAllowedKnownServerLaunchesTheBuildOfItsVersion()
    {
        CancellationToken none = CancellationToken.None;
        var instances = new JsonInstanceManagerService(TestDataRoot.NewPaths());
        GameInstanceProfile build = await instances.CreateAsync(new CreateInstanceRequest(
            "Сервер", "1.20.1", "fabric", null, new InstanceRuntimeSettings(), []), none);
        var launcher = new RecordingLauncher();
        var service = new ServerConnectService(new Manifests(
        [
            Server("open", true, null),
            Server("elite", false, "Только для элитной группы."),
        ]), new NoToken(), instances, launcher);

        // Only the joined call should reach the launcher, which the single recorded launch below
        // confirms.
        ServerConnectResult denied = await service.ConnectAsync("elite", null!, none);
        ServerConnectResult unknown = await service.ConnectAsync("missing", null!, none);
        ServerConnectResult joined = await service.ConnectAsync("open", null!, none);

        Assert.Equal(("SERVER_ACCESS_DENIED", "Только для элитной группы."), (denied.ErrorCode, denied.Message));
        Assert.Equal("SERVER_NOT_FOUND", unknown.ErrorCode);
        Assert.True(joined.Success);
        // The launched instance is the one created above, whose version and loader match the
        // server's ServerGame. The address joins the host and port with a colon.
        Assert.Equal((build.Instance.Id, "play.example:25566"), Assert.Single(launcher.Launches));
    }

    /// <summary>
    /// Both servers share the host, port and game (1.20.1, fabric, loader 0.16.0), so only canJoin
    /// and denyReason tell them apart. The key is passed for both of the first two fields.
    /// </summary>
    private static LauncherServerAccess Server(string key, bool canJoin, string? denyReason) =>
        new(key, key, "play.example", 25566, false, canJoin, denyReason, new ServerGame("1.20.1", "fabric", "0.16.0", []));

    /// <summary>
    /// Only GetPublicManifestAsync answers, with the given servers and a LauncherDraslStatus built
    /// from fixed values.
    /// </summary>
    private sealed class Manifests(IReadOnlyList<LauncherServerAccess> servers) : ILauncherManifestService
    {
        public Task<LauncherManifest> GetPublicManifestAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new LauncherManifest("m", "test", "1", DateTimeOffset.UtcNow, "", [],
                new Dictionary<string, string>(), new Dictionary<string, string>(), servers,
                new LauncherDraslStatus(false, false, true, null, null, null, null, null)));

        public Task<IReadOnlyList<LauncherManifestKey>> GetManifestKeysAsync(CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        /// <summary>
        /// Reaching this or the Drasl status call throws, since NoToken supplies no access token.
        /// </summary>
        public Task<LauncherManifest> GetPersonalManifestAsync(string accessToken, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<LauncherDraslStatus> GetDraslStatusAsync(string accessToken, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Reports no signed-in user: the token is always null.
    /// </summary>
    private sealed class NoToken : IAccessTokenProvider
    {
        public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken) => Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Records each LaunchToServerAsync call instead of starting a game. Plain LaunchAsync throws,
    /// because a server connect is expected to take the server variant.
    /// </summary>
    private sealed class RecordingLauncher : IInstanceLaunchService
    {
        public List<(Guid, string?)> Launches { get; } = [];

        public Task<ServerConnectResult> LaunchAsync(Guid instanceId, IProgress<ServerConnectProgress> progress,
            CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<ServerConnectResult> LaunchToServerAsync(Guid instanceId, string? serverAddress,
            IProgress<ServerConnectProgress> progress, CancellationToken cancellationToken)
        {
            Launches.Add((instanceId, serverAddress));
            // A success result with an empty code and message.
            return Task.FromResult(new ServerConnectResult(true, "", "", null));
        }
    }
}
