/*
 * Publishes, revokes and lists friend-server world sessions on a remote content API over HTTP.
 * Each public method goes through SendAsync, which gets an access token, loads settings for the
 * base URL, adds a bearer header and an optional JSON body, and turns failures into
 * SocialException with localized messages. PublishAsync packs the server name, address and version
 * into a relay-metadata JSON string and returns the session key. GetInvitedAsync reads those same
 * three fields back from each invited session.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Social;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Servers;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaContent;

public sealed class HttpWorldSessionsClient : IWorldSessionsClient
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so InvitedResponse
    /// binds to fields such as worldSessionKey.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;
    private readonly IAccessTokenProvider accessTokenProvider;

    public HttpWorldSessionsClient(HttpClient httpClient, ISettingsService settingsService, IAccessTokenProvider accessTokenProvider)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
        this.accessTokenProvider = accessTokenProvider;
    }

    public async Task<string> PublishAsync(
        string serverName,
        string address,
        string minecraftVersion,
        IReadOnlyList<Guid> friendIds,
        TimeSpan lifetime,
        CancellationToken cancellationToken)
    {
        // The metadata is serialized to a string first, so the request body carries it as a
        // JSON-encoded string rather than as a nested object.
        var relay = JsonSerializer.Serialize(new { name = serverName, address, minecraftVersion }, Json);
        using var response = await SendAsync(HttpMethod.Post, "world-sessions", new
        {
            withoutPresence = (string?)null,
            friends = friendIds,
            teams = Array.Empty<Guid>(),
            levels = (string?)null,
            providerKind = "direct",
            relayMetadata = relay,
            expiresAt = DateTimeOffset.UtcNow + lifetime
        }, cancellationToken);
        // GetProperty throws if worldSessionKey is absent; the SocialException covers only a JSON
        // null value.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return document.RootElement.GetProperty("worldSessionKey").GetString()
            ?? throw new SocialException("invalid_response", Loc.T("FT API не вернул ключ сессии сервера."));
    }

    /// <summary>
    /// A 404 is accepted so that revoking a session that is already gone does not throw; the
    /// response body is never read.
    /// </summary>
    public async Task RevokeAsync(string sessionKey, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            HttpMethod.Delete,
            "world-sessions/" + Uri.EscapeDataString(sessionKey),
            body: null,
            cancellationToken,
            allowNotFound: true);
    }

    public async Task<IReadOnlyList<FriendServerInvite>> GetInvitedAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "world-sessions/invited", body: null, cancellationToken);
        // A null JSON body becomes an empty list, so the method returns no invites instead of
        // failing.
        var sessions = await response.Content.ReadFromJsonAsync<List<InvitedResponse>>(Json, cancellationToken) ?? [];
        // A missing host name or server name gets a localized fallback, but the filter below drops
        // any invite without an address or a version. For example, metadata {"name":"X"} yields an
        // empty address, so that invite is removed.
        return sessions.Select(item =>
        {
            return new FriendServerInvite(
                item.WorldSessionKey,
                item.HostPlayerId,
                string.IsNullOrWhiteSpace(item.HostDisplayName) ? Loc.T("Друг") : item.HostDisplayName,
                Text(item.RelayMetadata, "name") ?? Loc.T("Сервер друга"),
                Text(item.RelayMetadata, "address") ?? string.Empty,
                Text(item.RelayMetadata, "minecraftVersion") ?? string.Empty,
                item.ExpiresAt);
        })
        .Where(invite => invite.Address.Length > 0 && invite.MinecraftVersion.Length > 0)
        .ToArray();
    }

    /// <summary>
    /// On success the caller owns the returned response and must dispose it, as each caller here
    /// does with using.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken,
        bool allowNotFound = false)
    {
        var token = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        // The sign-in check runs before settings are loaded, so no request is built without a
        // token.
        if (string.IsNullOrWhiteSpace(token))
            throw new SocialException("sign_in_required", Loc.T("Войдите в FT-аккаунт."));

        var settings = await settingsService.LoadAsync(cancellationToken);
        // The URL combines the configured content API base URL, the relative path and the fixed
        // api/v1/content/me string.
        using var request = new HttpRequestMessage(
            method,
            ApiEndpoint.Build(settings.FtContentApiBaseUrl, path, "api/v1/content/me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);

        HttpResponseMessage response;
        try
        {
            response = await httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException is mapped, so cancellation exceptions still reach the
            // caller.
            throw new SocialException("network", Loc.T("Нет связи с FT. Проверьте подключение."));
        }

        // && binds tighter than ||, so a 404 passes only when allowNotFound is set.
        if (response.IsSuccessStatusCode || allowNotFound && response.StatusCode == HttpStatusCode.NotFound)
            return response;

        var status = (int)response.StatusCode;
        var problem = await FtApiProblem.ReadAsync(response, cancellationToken);
        response.Dispose();
        // Problem codes that are not listed fall back to the HTTP status; for example, a 500
        // becomes the code http_500.
        throw problem.Code switch
        {
            "world_session_limit_reached" => new SocialException(
                problem.Code,
                Loc.T("Открыто уже 10 серверов для друзей. Закройте один из них и попробуйте снова.")),
            "invalid_relay_metadata" => new SocialException(
                problem.Code,
                Loc.T("Сведения о мире слишком большие (больше 4 КБ) — сократите название или описание.")),
            "rate_limited" => new SocialException(
                problem.Code,
                Loc.T("Слишком часто. Подождите немного и попробуйте снова.")),
            _ => new SocialException($"http_{status}", Loc.F("FT API отклонил запрос о сервере (HTTP {0}).", status))
        };
    }

    /// <summary>
    /// Returns null unless the metadata is an object whose property is a string. For example,
    /// {"address":25565} gives null, and that invite is then dropped.
    /// </summary>
    private static string? Text(JsonElement metadata, string name)
        => metadata.ValueKind == JsonValueKind.Object
            && metadata.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    private sealed record InvitedResponse(
        string WorldSessionKey,
        Guid HostPlayerId,
        string HostDisplayName,
        JsonElement RelayMetadata,
        DateTimeOffset ExpiresAt);
}
