using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launcher;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Launcher;
using SyneNix.Core.Services.Launching;

namespace SyneNix.Infrastructure.Services.Minecraft.Servers;

/// <summary>
/// "Play" on a catalog server: looks the server up in the launcher manifest (the player's own layer when signed in),
/// refuses it when the manifest denies access, and starts the player's build for it — the one that last played on
/// that server, else one with the server's Minecraft version, its loader first, the most recently played first.
/// </summary>
public sealed class ServerConnectService(
    ILauncherManifestService manifests,
    IAccessTokenProvider tokens,
    IInstanceManagerService instances,
    IInstanceLaunchService launcher) : IServerConnectService
{
    /// <summary>
    /// A blank token skips the personal manifest, and a null personal manifest falls back to the
    /// public one, so a signed-out player still sees the public catalog.
    /// </summary>
    public async Task<ServerConnectResult> ConnectAsync(string serverKey, IProgress<ServerConnectProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new ServerConnectProgress("manifest", Loc.T("Проверяем доступ к серверу…")));
        LauncherManifest? manifest;
        // A TaskCanceledException counts as the service being unavailable only when the caller did
        // not cancel; caller cancellation propagates.
        try
        {
            string? token = await tokens.GetAccessTokenAsync(cancellationToken);
            manifest = string.IsNullOrWhiteSpace(token)
                ? null
                : await manifests.GetPersonalManifestAsync(token, cancellationToken);
            manifest ??= await manifests.GetPublicManifestAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException
                                              or InvalidOperationException
                                              || (exception is TaskCanceledException
                                                  && !cancellationToken.IsCancellationRequested))
        {
            return ServerConnectResult.Fail("MANIFEST_UNAVAILABLE",
                Loc.T("Не удалось получить список серверов CalbeTia. Проверьте подключение и попробуйте снова."));
        }

        var server = manifest?.Servers.FirstOrDefault(item => string.Equals(item.ServerKey, serverKey,
            StringComparison.Ordinal));
        if (server is null)
            return ServerConnectResult.Fail("SERVER_NOT_FOUND", Loc.T("Сервер не найден в каталоге CalbeTia."));
        if (!server.CanJoin)
            return ServerConnectResult.Fail("SERVER_ACCESS_DENIED",
                server.DenyReason ?? Loc.T("У вас нет доступа к этому серверу."));
        if (string.IsNullOrWhiteSpace(server.Address))
            return ServerConnectResult.Fail("SERVER_ADDRESS_MISSING",
                Loc.T("У сервера нет адреса для подключения. Попробуйте позже."));

        // A port of zero or less means the address is used bare. For example, Address "play" with
        // Port 25565 gives "play:25565".
        string address = server.Port > 0 ? $"{server.Address}:{server.Port}" : server.Address;
        var build = FindBuild(await instances.GetProfilesAsync(cancellationToken), server, address);
        if (build is null)
            return ServerConnectResult.Fail("BUILD_NOT_FOUND", server.Game is { } game
                ? Loc.F("Нет сборки для Minecraft {0}. Создайте сборку с этой версией на странице «Сборки» и подключитесь снова.",
                    game.MinecraftVersion)
                : Loc.T("Нет сборки для этого сервера. Создайте сборку на странице «Сборки» и подключитесь снова."));

        progress?.Report(new ServerConnectProgress("build", Loc.F("Запускаем сборку «{0}»…", build.Instance.Name)));
        // When the caller passed no progress sink, the launcher gets one that nobody observes.
        return await launcher.LaunchToServerAsync(build.Instance.Id, address,
            progress ?? new Progress<ServerConnectProgress>(), cancellationToken);
    }

    private static GameInstanceProfile? FindBuild(IReadOnlyList<GameInstanceProfile> profiles,
        LauncherServerAccess server, string address)
    {
        // LastServer may hold either the server key (compared exactly) or the address (compared
        // ignoring case).
        var linked = profiles.FirstOrDefault(profile =>
            string.Equals(profile.Instance.LastServer, server.ServerKey, StringComparison.Ordinal)
            || string.Equals(profile.Instance.LastServer, address, StringComparison.OrdinalIgnoreCase));
        // Without a linked build and without game info there is nothing to match on, so the result
        // is null.
        if (linked is not null || server.Game is not { } game)
            return linked;

        // The Minecraft version must match. A matching loader sorts first (true before false when
        // descending). Builds never played sort last through MinValue.
        return profiles
            .Where(profile => string.Equals(profile.Instance.MinecraftVersion, game.MinecraftVersion,
                StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(profile => string.Equals(profile.Instance.Loader, game.Loader,
                StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(profile => profile.Instance.LastPlayedAtUtc ?? DateTimeOffset.MinValue)
            .FirstOrDefault();
    }
}
