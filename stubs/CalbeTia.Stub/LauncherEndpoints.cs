// Stand-in for the FT Launcher API (see Program.cs): the signed manifest and its keys, Drasl status and game sessions, the catalog and resources.
// Manifest signing: payloadDigest = "sha256:" + lowercase hex SHA-256 of the UTF-8 payload JSON exactly as served inside the envelope
// (the launcher keeps that text as SignedPayloadJson); signature = base64 of RS256 (RSASSA-PKCS1-v1_5, SHA-256) over the same bytes.
using System.Text.Json;

namespace CalbeTia.Stub;

public static class LauncherEndpoints
{
    private const string Prefix = "/launcher/api/v1";

    private static readonly JsonSerializerOptions Compact = new(StubState.Json) { WriteIndented = false };

    public static void Map(WebApplication app)
    {
        RouteGroupBuilder api = app.MapGroup(Prefix);
        api.MapGet("/launcher/manifest", (HttpRequest request, StubState state) => Results.Bytes(Envelope(state, request), "application/json"));
        api.MapGet("/launcher/manifest/keys", (StubState state) => Results.Json(new { keys = new[] { state.ManifestJwk() } }, StubState.Json));
        api.MapGet("/launcher/manifest/me", PersonalManifest);
        api.MapGet("/launcher/drasl/status", (HttpRequest request, StubState state) =>
            state.Caller(request) is { } player ? Results.Json(DraslStatus(state, player), StubState.Json) : Unauthorized());
        api.MapPost("/minecraft/session", MinecraftSession);
        api.MapGet("/catalog", Recommendations);
        api.MapGet("/catalog/content", (string? type, HttpRequest request, StubState state) => Results.Json(new
        {
            Items = ContentItems(state, request).Where(item => string.IsNullOrEmpty(type) || string.Equals(item.Type, type, StringComparison.OrdinalIgnoreCase)).ToList(),
        }, StubState.Json));
        api.MapGet("/catalog/files/{name}", (string name, StubState state) =>
            state.CatalogFiles.TryGetValue(name, out CatalogFile? file) ? Results.File(file.Bytes, file.ContentType) : Problem(404, "not_found", "Файл каталога не найден."));
        api.MapGet("/catalog/modpacks/{id}/install-plan", InstallPlan);
        api.MapGet("/resources/manifest", ResourceManifest);
    }

    private static IResult Problem(int status, string code, string title) =>
        Results.Json(new { title, status, code }, StubState.Json, "application/problem+json", status);

    private static IResult Unauthorized() => Problem(401, "unauthorized", "Сессия CalbeTia истекла. Войдите заново.");

    /// <summary>The signed envelope: the payload is written as the very bytes that were signed.</summary>
    private static byte[] Envelope(StubState state, HttpRequest request)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(Payload(state, request), Compact);
        (string digest, string signature) = state.SignManifest(payload);
        return Write(writer =>
        {
            writer.WriteString("keyId", state.ManifestKeyId);
            writer.WriteString("algorithm", "RS256");
            writer.WriteString("payloadDigest", digest);
            writer.WriteString("signature", signature);
            writer.WritePropertyName("payload");
            writer.WriteRawValue(payload, skipInputValidation: true);
        });
    }

    private static byte[] Write(Action<Utf8JsonWriter> properties)
    {
        using MemoryStream body = new();
        using (Utf8JsonWriter writer = new(body))
        {
            writer.WriteStartObject();
            properties(writer);
            writer.WriteEndObject();
        }

        return body.ToArray();
    }

    private static ManifestPayload Payload(StubState state, HttpRequest request)
    {
        string baseUrl = StubState.BaseUrl(request);
        LauncherSeed seed = state.Launcher;
        List<ContentItem> content = ContentItems(state, request);
        List<ContentItem> Of(string type) => content.Where(item => item.Type == type).ToList();
        return new ManifestPayload(
            1,
            seed.Environment,
            state.LauncherStartedAt,
            new DraslSettings(baseUrl, baseUrl + "/auth", baseUrl + "/account", baseUrl + "/account", baseUrl + "/session", baseUrl + "/services",
                baseUrl + "/authlib-injector", ["-Dauthlibinjector.noShowServerName"]),
            new { Configuration = Json(seed.Configuration) },
            new ContentLists(Of("assembly"), Of("modpack"), Of("mod"), Of("plugin"), Of("customization")),
            seed.Servers.Select(server => Server(state, server)).ToList());
    }

    private static object Json(JsonElement element) => element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? new { } : element;

    private static ServerManifest Server(StubState state, CatalogServer server)
    {
        LauncherSeed seed = state.Launcher;
        CatalogModpack? pack = seed.Modpacks.FirstOrDefault(modpack => modpack.ContentKey == server.Modpack);
        return new ServerManifest(
            server.ServerKey,
            server.DisplayName,
            server.Address,
            server.Status,
            new { server.Address, Private = server.RequiredRole is not null, server.Description, server.Online, server.Slots, Tags = server.Tags ?? [] },
            [],
            seed.UpdatedAt,
            new ServerGame(
                state.Data.Release,
                pack?.Loader ?? "vanilla",
                string.Empty,
                pack is null ? [] : [new ServerGameContent("modpack", pack.ContentKey, pack.Version, pack.DisplayName, true, true, true)]));
    }

    /// <summary>
    /// Everything the catalog publishes: the content API's packages (fetched with a download ticket, so no URL),
    /// named from the seeded modpacks, and the customizations, whose PNGs this stand-in serves itself.
    /// </summary>
    private static List<ContentItem> ContentItems(StubState state, HttpRequest request)
    {
        string release = state.Data.Release;
        LauncherSeed seed = state.Launcher;
        IEnumerable<ContentItem> packages = state.ContentPackages
            .GroupBy(package => (package.Type, package.ContentKey, package.Version))
            .Select(group =>
            {
                CatalogModpack? pack = seed.Modpacks.FirstOrDefault(modpack => modpack.ContentKey == group.Key.ContentKey);
                return new ContentItem(
                    group.Key.ContentKey,
                    group.Key.Type,
                    pack?.DisplayName ?? group.Key.ContentKey,
                    group.Key.Version,
                    false,
                    release,
                    pack?.Loader ?? "vanilla",
                    group.Key.Type == "modpack" ? group.Key.ContentKey : null,
                    group.Select(package => new ContentFile(package.FileName, string.Empty, package.Sha256.ToLowerInvariant(), package.SizeBytes, package.Required, package.Kind)).ToList(),
                    [],
                    [],
                    [],
                    new { Description = pack?.Description ?? string.Empty },
                    seed.UpdatedAt);
            });
        IEnumerable<ContentItem> customizations = state.CatalogCustomizations.Select(item => new ContentItem(
            item.ContentKey,
            "customization",
            item.DisplayName,
            item.Version,
            false,
            null,
            null,
            null,
            item.Files.Select(file =>
            {
                CatalogFile served = state.CatalogFiles[StubState.CatalogFileName(file.Url)];
                return new ContentFile(file.Path, Absolute(request, file.Url), served.Sha256, served.Bytes.Length, true, "primary");
            }).ToList(),
            [],
            [],
            [],
            Json(item.Manifest),
            seed.UpdatedAt));
        return packages.Concat(customizations).ToList();
    }

    private static string Absolute(HttpRequest request, string url) =>
        Uri.IsWellFormedUriString(url, UriKind.Absolute) ? url : StubState.BaseUrl(request) + "/" + url.TrimStart('/');

    private static IResult PersonalManifest(HttpRequest request, StubState state)
    {
        if (state.Caller(request) is not { } player)
        {
            return Unauthorized();
        }

        byte[] envelope = Envelope(state, request);
        LauncherSeed seed = state.Launcher;
        IReadOnlyList<string> roles = player.Roles ?? ["player"];
        return Results.Bytes(Write(writer =>
        {
            writer.WritePropertyName("manifest");
            writer.WriteRawValue(envelope, skipInputValidation: true);
            writer.WritePropertyName("player");
            JsonSerializer.Serialize(writer, new
            {
                PlayerId = player.Id,
                UserName = player.Login,
                player.DisplayName,
                ProfileMetadata = new { Roles = roles },
                LastLoginAt = state.LastSignInOf(player.Id),
            }, Compact);
            writer.WritePropertyName("draslStatus");
            JsonSerializer.Serialize(writer, DraslStatus(state, player), Compact);
            writer.WritePropertyName("configurations");
            JsonSerializer.Serialize(writer, seed.Configurations.Select(config => new
            {
                config.Scope,
                config.ConfigKey,
                config.Version,
                Configuration = Json(config.Configuration),
                seed.UpdatedAt,
            }), Compact);
            writer.WritePropertyName("serverAccess");
            JsonSerializer.Serialize(writer, seed.Servers.Select(server => new
            {
                server.ServerKey,
                HasAccess = string.Equals(server.Status, "active", StringComparison.OrdinalIgnoreCase)
                            && player.Active
                            && (server.RequiredRole is null || roles.Contains(server.RequiredRole, StringComparer.OrdinalIgnoreCase))
                            && (server.Players is null || server.Players.Contains(player.Login, StringComparer.OrdinalIgnoreCase)),
            }), Compact);
        }), "application/json");
    }

    private static DraslStatusView DraslStatus(StubState state, Player player)
    {
        DraslLink? link = state.DraslLinkOf(player.Id);
        (bool canLaunch, string code, string? reason) = (state.Launcher.DraslEnabled, player.Active, link) switch
        {
            (false, _, _) => (false, "drasl_integration_disabled", "Игровая авторизация CalbeTia сейчас отключена."),
            (_, false, _) => (false, "ft_account_inactive", "Аккаунт CalbeTia заблокирован или не активирован."),
            (_, _, null) => (true, "not_linked", "Игровой профиль будет создан при первом запуске игры."),
            _ => (true, "linked", (string?)null),
        };
        return new DraslStatusView(
            state.Launcher.DraslEnabled,
            link is not null,
            canLaunch,
            code,
            reason,
            link?.PlayerUuid,
            link?.PlayerName,
            link is null ? null : player.Id.ToString("N"),
            link is null ? null : player.Login,
            link is null ? "pending" : "synced",
            null,
            link?.LastSyncedAt);
    }

    private static async Task<IResult> MinecraftSession(HttpRequest request, StubState state)
    {
        if (state.Caller(request) is not { } player)
        {
            return Unauthorized();
        }

        SessionBody? body;
        try
        {
            body = await request.ReadFromJsonAsync<SessionBody>(StubState.Json);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            body = null;
        }

        if (string.IsNullOrWhiteSpace(body?.ClientToken))
        {
            return Problem(400, "invalid_request", "Не указан clientToken.");
        }

        if (!player.Active)
        {
            return Problem(403, "ft_account_inactive", "Аккаунт CalbeTia заблокирован или не активирован.");
        }

        if (!state.Launcher.DraslEnabled)
        {
            return Problem(409, "drasl_integration_disabled", "Игровая авторизация CalbeTia сейчас отключена.");
        }

        return state.IssueMinecraftSession(player, body.ClientToken.Trim(), out string? refusal) is { } session
            ? Results.Json(new
            {
                session.PlayerName,
                session.PlayerUuid,
                session.AccessToken,
                session.ClientToken,
                AuthlibInjectorUrl = StubState.BaseUrl(request) + "/authlib-injector",
            }, StubState.Json)
            : Problem(409, refusal!, "Игровой ник недоступен: отображаемое имя должно быть из 3–16 латинских букв, цифр и «_» и не занято другим игроком.");
    }

    private static IResult Recommendations(HttpRequest request, StubState state)
    {
        List<CatalogEndpoints.CatalogEntry> items = CatalogEndpoints.Items(state, request, state.Launcher.Servers).ToList();
        return Results.Json(new[]
        {
            new { Title = "Серверы CalbeTia", Description = "Серверы со входом через аккаунт CalbeTia.", Items = Of(CatalogEndpoints.CatalogKind.Server) },
            new { Title = "Сборки", Description = "Сборки клиента для серверов CalbeTia.", Items = Of(CatalogEndpoints.CatalogKind.Modpack) },
            new { Title = "Оформление", Description = "Скины и плащи каталога CalbeTia.", Items = Of(CatalogEndpoints.CatalogKind.Customization) },
        }, StubState.Json);

        List<CatalogEndpoints.CatalogEntry> Of(CatalogEndpoints.CatalogKind kind) => items.Where(item => item.Kind == kind).ToList();
    }

    private static IResult InstallPlan(string id, HttpRequest request, StubState state)
    {
        if (state.Launcher.Modpacks.FirstOrDefault(pack => pack.ContentKey == id) is not { } pack)
        {
            return Problem(404, "modpack_not_found", "Такой сборки нет в каталоге.");
        }

        return Results.Json(new
        {
            ModpackId = pack.ContentKey,
            TargetDirectory = string.Empty,
            MinecraftVersion = state.Data.Release,
            pack.Loader,
            DownloadUrls = state.ContentPackages
                .Where(package => package.Type == "modpack" && package.ContentKey == pack.ContentKey && package.Version == pack.Version)
                .Select(package => Absolute(request, package.Url))
                .ToList(),
        }, StubState.Json);
    }

    /// <summary>No remote resource packs are published: an empty, unsigned manifest for the caller's channel.</summary>
    private static IResult ResourceManifest(string? launcherVersion, string? channel, string? culture)
    {
        if (string.IsNullOrWhiteSpace(launcherVersion) || string.IsNullOrWhiteSpace(channel) || string.IsNullOrWhiteSpace(culture))
        {
            return Problem(400, "invalid_request", "Нужны launcherVersion, channel и culture.");
        }

        return Results.Json(new
        {
            SchemaVersion = "1.0",
            PackId = "calbetia-resources",
            Version = "0.0.0",
            Channel = channel,
            MinLauncherVersion = "0.0.0",
            MaxLauncherVersion = "9999.0.0",
            ThemePack = (object?)null,
            LocalizationPacks = Array.Empty<object>(),
            Assets = Array.Empty<object>(),
            RolloutPercentage = 100,
            Signature = (object?)null,
        }, StubState.Json);
    }

    private sealed record SessionBody(string? ClientToken);

    private sealed record ManifestPayload(
        int SchemaVersion,
        string Environment,
        DateTimeOffset GeneratedAt,
        DraslSettings Drasl,
        object Launcher,
        ContentLists Content,
        List<ServerManifest> Servers);

    private sealed record DraslSettings(
        string BaseUrl,
        string AuthHost,
        string AccountHost,
        string ProfilesHost,
        string SessionHost,
        string ServicesHost,
        string AuthlibInjectorUrl,
        List<string> JavaArguments);

    private sealed record ContentLists(
        List<ContentItem> Assemblies,
        List<ContentItem> Modpacks,
        List<ContentItem> Mods,
        List<ContentItem> Plugins,
        List<ContentItem> Customizations);

    private sealed record ContentItem(
        string ContentKey,
        string Type,
        string DisplayName,
        string Version,
        bool Required,
        string? MinecraftVersion,
        string? Loader,
        string? ModpackKey,
        List<ContentFile> Files,
        List<string> Dependencies,
        List<string> OptionalDependencies,
        List<string> ConflictsWith,
        object Manifest,
        DateTimeOffset UpdatedAt);

    private sealed record ContentFile(string Path, string Url, string Sha256, long Size, bool Required, string? Kind);

    private sealed record ServerManifest(
        string ServerKey,
        string DisplayName,
        string? Address,
        string Status,
        object Metadata,
        List<object> Configurations,
        DateTimeOffset UpdatedAt,
        ServerGame Game);

    private sealed record ServerGame(string MinecraftVersion, string Loader, string LoaderVersion, List<ServerGameContent> Content);

    private sealed record ServerGameContent(string Type, string ContentKey, string Version, string DisplayName, bool Required, bool Available, bool RequiresDownloadTicket);

    private sealed record DraslStatusView(
        bool RequiresDraslLink,
        bool IsLinked,
        bool CanLaunchMinecraft,
        string StatusCode,
        string? Reason,
        Guid? DraslPlayerUuid,
        string? DraslPlayerName,
        string? DraslUserId,
        string? DraslUserName,
        string? SyncState,
        string? LinkUrl,
        DateTimeOffset? LastSyncedAt);
}
