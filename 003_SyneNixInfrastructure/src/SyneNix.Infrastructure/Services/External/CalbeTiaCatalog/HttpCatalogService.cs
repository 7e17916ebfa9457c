/*
 * Reads the game catalog over HTTP: home recommendation groups, search results, servers and
 * modpacks. Every public method goes through GetAsync, which loads settings for the base address,
 * builds the URL with the versioned prefix, attaches a bearer token when one is available, and
 * deserializes the JSON body. Servers and modpacks arrive as private response records inside an
 * items wrapper and are mapped to the core entry types, with missing lists and strings replaced by
 * empty ones.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Catalog;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaCatalog;

/// <summary>
/// The CalbeTia catalog on the FT Launcher API. The signed-in player's token goes along when there is one,
/// since servers open to a role are listed only to players holding it.
/// </summary>
public sealed class HttpCatalogService : ICatalogService
{
    /// <summary>
    /// Passed to ApiEndpoint.Build together with each relative path such as catalog/servers.
    /// </summary>
    private const string Prefix = "launcher/api/v1";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so serverKey in the JSON
    /// fills ServerKey in the records below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;
    private readonly IAccessTokenProvider accessTokenProvider;

    public HttpCatalogService(HttpClient httpClient, ISettingsService settingsService, IAccessTokenProvider accessTokenProvider)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
        this.accessTokenProvider = accessTokenProvider;
    }

    public async Task<IReadOnlyList<RecommendationGroup>> GetHomeRecommendationsAsync(CancellationToken cancellationToken)
    {
        // The catalog root is read as a bare JSON array of groups, with no items wrapper, unlike
        // the other endpoints.
        return await GetAsync<IReadOnlyList<RecommendationGroup>>("catalog", cancellationToken);
    }

    public async Task<IReadOnlyList<CatalogItem>> SearchAsync(string query, CatalogItemKind? kind, CancellationToken cancellationToken)
    {
        // The query is trimmed and escaped, with null treated as empty, and the kind is appended
        // only when given, as the lowercased enum name; for example " ice " with no kind gives
        // catalog/search?query=ice.
        var path = "catalog/search?query=" + Uri.EscapeDataString(query?.Trim() ?? string.Empty)
            + (kind is { } section ? "&kind=" + section.ToString().ToLowerInvariant() : string.Empty);
        // A response whose items list is null or missing yields an empty list rather than null.
        return (await GetAsync<ItemsResponse<CatalogItem>>(path, cancellationToken)).Items ?? [];
    }

    public async Task<IReadOnlyList<ServerEntry>> GetServersAsync(CancellationToken cancellationToken)
    {
        var servers = (await GetAsync<ItemsResponse<ServerResponse>>("catalog/servers", cancellationToken)).Items ?? [];
        // RequiresFtAuth is fixed to true for every server. IsOnline is true only for the status
        // active in any letter case, so a null or any other status reads as offline. A null
        // address or game version becomes an empty string.
        return servers
            .Select(server => new ServerEntry(
                server.ServerKey,
                server.DisplayName,
                server.Address ?? string.Empty,
                server.Game?.MinecraftVersion ?? string.Empty,
                server.Online,
                server.Slots,
                RequiresFtAuth: true,
                server.Tags ?? [],
                server.Description,
                IsOnline: string.Equals(server.Status, "active", StringComparison.OrdinalIgnoreCase),
                Rating: server.Rating,
                Game: server.Game))
            .ToArray();
    }

    public async Task<IReadOnlyList<ModpackEntry>> GetModpacksAsync(CancellationToken cancellationToken)
    {
        var modpacks = (await GetAsync<ItemsResponse<ModpackResponse>>("catalog/modpacks", cancellationToken)).Items ?? [];
        // Fields pass through unchanged except a null server list, which becomes empty.
        return modpacks
            .Select(pack => new ModpackEntry(
                pack.ContentKey,
                pack.DisplayName,
                pack.MinecraftVersion,
                pack.Loader,
                pack.InstallPlanUrl,
                pack.SizeBytes,
                pack.Servers ?? []))
            .ToArray();
    }

    /// <summary>
    /// GETs a catalog resource. Failures surface as <see cref="HttpRequestException"/> with a message for the player
    /// (the API's problem read once here), an unreadable body as <see cref="JsonException"/>.
    /// </summary>
    private async Task<T> GetAsync<T>(string relativePath, CancellationToken cancellationToken)
    {
        // Settings are loaded on each request, so a changed base address is used from the next
        // call on.
        var settings = await settingsService.LoadAsync(cancellationToken);
        // A missing or relative base address fails before any network call, as
        // InvalidOperationException rather than HttpRequestException.
        if (!Uri.TryCreate(settings.SyneNixApiBaseUrl, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException(Loc.T("Адрес FT Launcher API не задан."));
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, ApiEndpoint.Build(settings.SyneNixApiBaseUrl, relativePath, Prefix));
        var accessToken = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        // A null or blank token sends the request with no Authorization header.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        using var response = await httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var problem = await FtApiProblem.ReadAsync(response, cancellationToken);
            // The status code is kept on the exception, so callers can tell, for example, 401 from
            // 500.
            throw new HttpRequestException(problem.Describe(), null, response.StatusCode);
        }

        // A body that is the JSON literal null deserializes to null and is turned into a
        // JsonException instead of being returned.
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
            ?? throw new JsonException(Loc.T("FT Launcher API вернул пустой ответ каталога."));
    }

    /// <summary>
    /// Wrapper for the list endpoints, whose JSON carries the array under items.
    /// </summary>
    private sealed record ItemsResponse<T>(IReadOnlyList<T>? Items);

    /// <summary>
    /// Server shape as the API sends it; Game is passed to ServerEntry as is.
    /// </summary>
    private sealed record ServerResponse(
        string ServerKey,
        string DisplayName,
        string? Address,
        string? Status,
        string? Description,
        int Online,
        int Slots,
        double? Rating,
        IReadOnlyList<string>? Tags,
        ServerGame? Game);

    private sealed record ModpackResponse(
        string ContentKey,
        string DisplayName,
        string MinecraftVersion,
        string Loader,
        string? InstallPlanUrl,
        long SizeBytes,
        IReadOnlyList<string>? Servers);
}
