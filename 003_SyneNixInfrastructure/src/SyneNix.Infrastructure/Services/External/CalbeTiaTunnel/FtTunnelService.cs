/*
 * Opens, reads and closes tunnel sessions through an HTTP API whose on/off switch and base address
 * come from the launcher settings, which are loaded again on every call. Each public method goes
 * through SendAsync, which checks the settings and picks a bearer token: the request's own token,
 * or else the signed-in account's. It then sends the request and turns any failure into an
 * InvalidOperationException with a message the player can read. The one exception to this is a 404
 * with code tunnel_session_not_found, which comes back as null. ReadAsync maps a successful JSON
 * body onto a TunnelSession.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyneNix.Core.Common;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Models.Tunnel;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Tunnel;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaTunnel;

/// <summary>FT Tunnel sessions that give a server on this computer a public address; only while FT Tunnel is switched on.</summary>
public sealed class FtTunnelService : ITunnelService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The converter reads and
    /// writes enums such as TunnelState as camelCase strings, not as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private const string Prefix = "tunnel/api/v1";
    /// <summary>
    /// Only this code together with status 404 turns a failure into a null result. Any other 404
    /// still throws.
    /// </summary>
    private const string SessionNotFound = "tunnel_session_not_found";
    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;
    private readonly IAccessTokenProvider accessTokenProvider;

    public FtTunnelService(HttpClient httpClient, ISettingsService settingsService, IAccessTokenProvider accessTokenProvider)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
        this.accessTokenProvider = accessTokenProvider;
    }

    public async Task<TunnelSession> CreateAsync(TunnelRequest request, CancellationToken cancellationToken)
    {
        // The lifetime is sent as whole seconds because the cast drops any fraction, so 90.7 s
        // goes out as 90. A null response can only come from a session-not-found answer, and for a
        // create that counts as an invalid response.
        ArgumentNullException.ThrowIfNull(request);
        using HttpResponseMessage response = await SendAsync(HttpMethod.Post, "sessions", request.AccessToken, new
        {
            localHost = request.LocalHost,
            localPort = request.LocalPort,
            publicNameHint = request.PublicNameHint,
            lifetimeSeconds = (long)request.RequestedLifetime.TotalSeconds,
        }, cancellationToken)
            ?? throw new InvalidOperationException(UserFacingError.InvalidResponse);
        // The using disposes the response only after ReadAsync has finished reading its body.
        return await ReadAsync(response, cancellationToken);
    }

    /// <summary>The session, or null when the tunnel service knows no such session of this player.</summary>
    public async Task<TunnelSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        using HttpResponseMessage? response = await SendAsync(HttpMethod.Get, $"sessions/{sessionId:D}", null, null, cancellationToken);
        // A null response means the service does not know the session; every other failure has
        // already thrown inside SendAsync.
        return response is null ? null : await ReadAsync(response, cancellationToken);
    }

    /// <summary>Closes the session; one that is already gone counts as stopped.</summary>
    public async Task StopAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        using HttpResponseMessage? response = await SendAsync(HttpMethod.Delete, $"sessions/{sessionId:D}", null, null, cancellationToken);
    }

    private async Task<HttpResponseMessage?> SendAsync(
        HttpMethod method,
        string path,
        string? accessToken,
        object? body,
        CancellationToken cancellationToken)
    {
        // Settings are loaded on each request, so switching FT Tunnel off or changing its address
        // applies to the next call.
        LauncherSettings settings = await settingsService.LoadAsync(cancellationToken);
        if (!settings.EnableFtTunnel)
        {
            throw new InvalidOperationException(Loc.T("FT Tunnel выключен в настройках лаунчера."));
        }

        if (string.IsNullOrWhiteSpace(settings.FtTunnelApiBaseUrl))
        {
            throw new InvalidOperationException(Loc.T("Адрес FT Tunnel API не задан в настройках."));
        }

        // A blank token on the request falls back to the signed-in account; if both are blank,
        // nothing is sent.
        string? token = string.IsNullOrWhiteSpace(accessToken)
            ? await accessTokenProvider.GetAccessTokenAsync(cancellationToken)
            : accessToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException(Loc.T("Для FT Tunnel войдите в FT-аккаунт."));
        }

        using HttpRequestMessage request = new(method, ApiEndpoint.Build(settings.FtTunnelApiBaseUrl, path, Prefix));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Only CreateAsync passes a body; GET and DELETE go out without content.
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: Json);
        }

        HttpResponseMessage response;
        try
        {
            response = await httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            // Cancellation is not caught here and reaches the caller unchanged; only
            // HttpRequestException becomes the offline message.
            throw new InvalidOperationException(UserFacingError.Offline, exception);
        }

        if (response.IsSuccessStatusCode)
        {
            // On success the response is returned undisposed, so the caller owns it and must
            // dispose it.
            return response;
        }

        // On failure the response is disposed here after its problem details are read.
        using (response)
        {
            FtApiProblem problem = await FtApiProblem.ReadAsync(response, cancellationToken);
            // For example, a 404 with any other code, or this code with another status, falls
            // through to the switch below and throws.
            if (problem.Status == 404 && problem.Code == SessionNotFound)
            {
                return null;
            }

            // Two known codes get fixed texts. Every other code gets the problem's own
            // description, with its reference added.
            throw new InvalidOperationException(problem.Code switch
            {
                "invalid_tunnel_request" => Loc.T("FT Tunnel не принял запрос: проверьте адрес и порт сервера и срок действия туннеля."),
                "tunnel_limit_reached" => Loc.T("Открыто слишком много туннелей. Закройте ненужный и попробуйте снова."),
                _ => problem.WithReference(problem.Describe()),
            });
        }
    }

    private static async Task<TunnelSession> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        SessionResponse? session;
        try
        {
            // Malformed JSON and a literal null body both end as the same invalid-response error.
            session = await response.Content.ReadFromJsonAsync<SessionResponse>(Json, cancellationToken);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(UserFacingError.InvalidResponse, exception);
        }

        return session is null
            ? throw new InvalidOperationException(UserFacingError.InvalidResponse)
            : new TunnelSession(
                session.Id,
                session.PublicHost,
                session.PublicPort,
                session.PublicAddress,
                session.ExpiresAt,
                session.State,
                session.ErrorMessage);
    }

    /// <summary>
    /// The JSON shape of a session. Its camelCase names match these properties, and State arrives
    /// as a camelCase string.
    /// </summary>
    private sealed record SessionResponse(
        Guid Id,
        string PublicHost,
        int PublicPort,
        string PublicAddress,
        DateTimeOffset ExpiresAt,
        TunnelState State,
        string? ErrorMessage);
}
