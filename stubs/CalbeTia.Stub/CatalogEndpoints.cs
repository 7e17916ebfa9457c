// Stand-in for the FT Launcher API's catalog (see Program.cs): its servers, modpacks and search, drawn from the seed section the manifest is built from.
namespace CalbeTia.Stub;

/// <summary>
/// The catalog as the caller may see it: a server with a required role is listed only to a signed-in player
/// holding that role; an anonymous caller sees the public ones, a caller with a token that is not valid gets 401.
/// </summary>
public static class CatalogEndpoints
{
    private const string Prefix = "/launcher/api/v1/catalog";

    public static void Map(WebApplication app)
    {
        RouteGroupBuilder catalog = app.MapGroup(Prefix);
        catalog.MapGet("/servers", (HttpRequest request, StubState state) =>
            RolesOf(request, state) is { } roles
                ? Results.Json(new { Items = Visible(state, roles).Select(server => Server(state, server)).ToList() }, StubState.Json)
                : Unauthorized());
        catalog.MapGet("/modpacks", Modpacks);
        catalog.MapGet("/search", Search);
    }

    private static IResult Problem(int status, string code, string title) =>
        Results.Json(new { title, status, code }, StubState.Json, "application/problem+json", status);

    private static IResult Unauthorized() => Problem(401, "unauthorized", "Сессия CalbeTia истекла. Войдите заново.");

    /// <summary>The caller's roles: none when anonymous, null when the token sent is not valid.</summary>
    private static IReadOnlyList<string>? RolesOf(HttpRequest request, StubState state) =>
        state.Caller(request) is { } player
            ? player.Roles ?? ["player"]
            : string.IsNullOrEmpty(request.Headers.Authorization) ? [] : null;

    private static List<CatalogServer> Visible(StubState state, IReadOnlyList<string> roles) =>
        state.Launcher.Servers
            .Where(server => server.RequiredRole is null || roles.Contains(server.RequiredRole, StringComparer.OrdinalIgnoreCase))
            .ToList();

    private static CatalogModpack? PackOf(StubState state, CatalogServer server) =>
        state.Launcher.Modpacks.FirstOrDefault(pack => pack.ContentKey == server.Modpack);

    /// <summary>A server with the game it runs, as the manifest describes it; its loader leads its tags.</summary>
    private static ServerView Server(StubState state, CatalogServer server)
    {
        CatalogModpack? pack = PackOf(state, server);
        string loader = pack?.Loader ?? "vanilla";
        return new ServerView(
            server.ServerKey,
            server.DisplayName,
            server.Address,
            server.Status,
            server.Description,
            server.Online,
            server.Slots,
            server.Rating > 0 ? server.Rating : null,
            [LoaderTag(loader), .. server.Tags ?? []],
            new GameView(
                state.Data.Release,
                loader,
                string.Empty,
                pack is null ? [] : [new GameContentView("modpack", pack.ContentKey, pack.Version, pack.DisplayName, true, true, true)]));
    }

    /// <summary>The loader as the launcher names it in tags: Vanilla, Fabric, Forge, NeoForge…</summary>
    private static string LoaderTag(string loader) => loader.ToLowerInvariant() switch
    {
        "neoforge" => "NeoForge",
        { Length: > 0 } => char.ToUpperInvariant(loader[0]) + loader[1..],
        _ => "Vanilla",
    };

    private static IResult Modpacks(HttpRequest request, StubState state)
    {
        if (RolesOf(request, state) is not { } roles)
        {
            return Unauthorized();
        }

        List<CatalogServer> servers = Visible(state, roles);
        return Results.Json(new
        {
            Items = state.Launcher.Modpacks.Select(pack => new ModpackView(
                pack.ContentKey,
                pack.DisplayName,
                pack.Version,
                state.Data.Release,
                pack.Loader,
                $"{StubState.BaseUrl(request)}{Prefix}/modpacks/{Uri.EscapeDataString(pack.ContentKey)}/install-plan",
                state.ContentPackages
                    .Where(package => package.Type == "modpack" && package.ContentKey == pack.ContentKey && package.Version == pack.Version)
                    .Sum(package => package.SizeBytes),
                servers.Where(server => server.Modpack == pack.ContentKey).Select(server => server.ServerKey).ToList())).ToList(),
        }, StubState.Json);
    }

    /// <summary>Items holding every word of the query in their title, subtitle, description or tags; <c>kind</c> names one section.</summary>
    private static IResult Search(string? query, string? kind, HttpRequest request, StubState state)
    {
        if (RolesOf(request, state) is not { } roles)
        {
            return Unauthorized();
        }

        CatalogKind? wanted = null;
        if (!string.IsNullOrWhiteSpace(kind))
        {
            if (!Enum.TryParse(kind, ignoreCase: true, out CatalogKind parsed) || !Enum.IsDefined(parsed))
            {
                return Problem(400, "invalid_request", "Неизвестный раздел каталога: " + kind + ".");
            }

            wanted = parsed;
        }

        string[] words = (query ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return Results.Json(new
        {
            Items = Items(state, request, Visible(state, roles))
                .Where(item => wanted is null || item.Kind == wanted)
                .Where(item => words.All(word => new[] { item.Title, item.Subtitle, item.Description }.Concat(item.Tags)
                    .Any(text => text.Contains(word, StringComparison.OrdinalIgnoreCase))))
                .ToList(),
        }, StubState.Json);
    }

    /// <summary>The given servers, every modpack and every customization, as the catalog's items.</summary>
    internal static IEnumerable<CatalogEntry> Items(StubState state, HttpRequest request, IEnumerable<CatalogServer> listed)
    {
        string release = state.Data.Release;
        IEnumerable<CatalogEntry> servers = listed.Select(server => new CatalogEntry(
            server.ServerKey,
            CatalogKind.Server,
            server.DisplayName,
            release + " · " + (PackOf(state, server)?.DisplayName ?? "vanilla"),
            server.Description,
            "Серверы",
            string.Empty,
            server.Rating,
            server.Online,
            server.RequiredRole is null,
            server.Tags ?? []));
        IEnumerable<CatalogEntry> modpacks = state.Launcher.Modpacks.Select(pack => new CatalogEntry(
            pack.ContentKey, CatalogKind.Modpack, pack.DisplayName, "Minecraft " + release, pack.Description, "Сборки", string.Empty, pack.Rating, 0, true, pack.Tags ?? []));
        IEnumerable<CatalogEntry> customizations = state.CatalogCustomizations.Select(item => new CatalogEntry(
            item.ContentKey,
            CatalogKind.Customization,
            item.DisplayName,
            StubState.SlotOf(item) == "cape" ? "Плащ" : "Скин",
            item.Description,
            "Кастомизация",
            item.Files.Select(file => StubState.BaseUrl(request) + "/" + file.Url.TrimStart('/')).FirstOrDefault() ?? string.Empty,
            0,
            0,
            false,
            [StubState.SlotOf(item) ?? "skin"]));
        return servers.Concat(modpacks).Concat(customizations);
    }

    /// <summary>The launcher's CatalogItemKind, read as a number.</summary>
    internal enum CatalogKind
    {
        Server,
        Modpack,
        Customization,
        News,
        Utility,
    }

    private sealed record ServerView(
        string ServerKey,
        string DisplayName,
        string Address,
        string Status,
        string Description,
        int Online,
        int Slots,
        double? Rating,
        List<string> Tags,
        GameView Game);

    private sealed record GameView(string MinecraftVersion, string Loader, string LoaderVersion, List<GameContentView> Content);

    private sealed record GameContentView(string Type, string ContentKey, string Version, string DisplayName, bool Required, bool Available, bool RequiresDownloadTicket);

    private sealed record ModpackView(
        string ContentKey,
        string DisplayName,
        string Version,
        string MinecraftVersion,
        string Loader,
        string InstallPlanUrl,
        long SizeBytes,
        List<string> Servers);

    internal sealed record CatalogEntry(
        string Id,
        CatalogKind Kind,
        string Title,
        string Subtitle,
        string Description,
        string Category,
        string ImagePath,
        double Rating,
        int Online,
        bool Recommended,
        List<string> Tags);
}
