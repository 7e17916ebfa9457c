/*
 * Talks to the FT Auth API and a catalog endpoint over a shared HttpClient, turning HTTP replies
 * into AuthResult values, sessions, catalog groups and mod policies. Login, MFA verification and
 * refresh all go through SendAuthRequestAsync, which builds the endpoint, posts a JSON body, then
 * hands a non-success reply to MapHttpFailureAsync or a token body to MapTokenResponse. A token
 * body either starts an MFA challenge or yields a UserSession whose identity comes from the JWT
 * payload read by JwtClaims. Each public method loads settings first, so the base URLs are read
 * per call rather than kept in a field. Most failures become result values or empty fallbacks
 * instead of exceptions; SubmitBuildManifestAsync and caller cancellation of the auth calls are
 * the exceptions.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyneNix.Core;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Models.Friends;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Models.Settings;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaApi;

public sealed class SettingsFtApiClient : IFtApiClient
{
    /// <summary>
    /// Returned by MapHttpFailureAsync for a 401 with problem code refresh_token_already_rotated;
    /// public so code outside this class can recognise that case by its code.
    /// </summary>
    public const string RefreshRaceCode = "FT_AUTH_REFRESH_RACE";

    /// <summary>
    /// Used for every request made by this class; the class never disposes it.
    /// </summary>
    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;

    public SettingsFtApiClient(HttpClient httpClient, ISettingsService settingsService)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
    }

    public async Task<AuthResult> LoginAsync(string login, string password, CancellationToken cancellationToken)
    {
        // Input is not checked here, unlike VerifyMfaAsync and RefreshAsync; whatever the server
        // says about blank credentials comes back through MapHttpFailureAsync.
        var settings = await settingsService.LoadAsync(cancellationToken);
        return await SendAuthRequestAsync(
            settings.FtApiBaseUrl,
            "api/v1/auth/login",
            new LoginBody(login, password, Environment.MachineName, "ft-launcher"),
            login,
            "login",
            cancellationToken);
    }

    public async Task<AuthResult> VerifyMfaAsync(
        string challengeToken,
        string code,
        string? loginHint,
        CancellationToken cancellationToken)
    {
        // Both guards run before settings are loaded, so a blank token or code fails without any
        // I/O.
        if (string.IsNullOrWhiteSpace(challengeToken))
        {
            return AuthResult.Failure("FT_AUTH_MFA_CHALLENGE_REQUIRED", "MFA challenge token is required.");
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            return AuthResult.Failure("FT_AUTH_MFA_CODE_REQUIRED", Loc.T("Введите MFA-код."));
        }

        var settings = await settingsService.LoadAsync(cancellationToken);
        // loginHint is only used as the display-name fallback when the access token carries no
        // name claim.
        return await SendAuthRequestAsync(
            settings.FtApiBaseUrl,
            "api/v1/auth/mfa/verify",
            new MfaVerifyBody(challengeToken, code, Environment.MachineName),
            loginHint,
            "mfa verify",
            cancellationToken);
    }

    public async Task<AuthResult> RefreshAsync(string refreshToken, string? loginHint, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return AuthResult.Failure("FT_AUTH_REFRESH_TOKEN_REQUIRED", "Refresh token is required.");
        }

        var settings = await settingsService.LoadAsync(cancellationToken);
        return await SendAuthRequestAsync(
            settings.FtApiBaseUrl,
            "api/v1/auth/refresh",
            new RefreshBody(refreshToken, Environment.MachineName, "ft-launcher"),
            loginHint,
            "refresh",
            cancellationToken);
    }

    public async Task<bool> LogoutAsync(string? accessToken, CancellationToken cancellationToken)
    {
        // A blank token returns false without contacting the server.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        var settings = await settingsService.LoadAsync(cancellationToken);
        if (!TryBuildEndpoint(settings.FtApiBaseUrl, "api/v1/auth/logout", out var endpoint))
        {
            return false;
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.UserAgent.ParseAdd(LauncherVersion.UserAgent);

        try
        {
            using var response = await httpClient.SendAsync(request, cancellationToken);
            // A 401 also counts as success here; any other non-2xx status returns false.
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Unauthorized;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Shared POST path for login, MFA verify and refresh; operationName only appears in fallback
    /// error messages, e.g. "FT Auth API refresh returned HTTP 418.".
    /// </summary>
    private async Task<AuthResult> SendAuthRequestAsync(
        string? baseUrl,
        string relativePath,
        object body,
        string? loginHint,
        string operationName,
        CancellationToken cancellationToken)
    {
        // An unset or non-http(s) base URL is reported as a result rather than thrown, so callers
        // need no try/catch for configuration problems.
        if (!TryBuildEndpoint(baseUrl, relativePath, out var endpoint))
        {
            return AuthResult.Failure("FT_AUTH_API_NOT_CONFIGURED", Loc.T("Адрес FT Auth API не задан или некорректен."));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(body)
        };
        // Same User-Agent as LogoutAsync, taken from LauncherVersion.
        request.Headers.UserAgent.ParseAdd(LauncherVersion.UserAgent);

        try
        {
            using var response = await httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return await MapHttpFailureAsync(response, operationName, cancellationToken);
            }

            // A body of JSON null deserialises to null, which MapTokenResponse turns into
            // FT_AUTH_EMPTY_RESPONSE.
            var token = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken);
            return MapTokenResponse(token, loginHint, operationName);
        }
        catch (HttpRequestException)
        {
            return AuthResult.Failure("FT_AUTH_NETWORK", Loc.T("Не удалось подключиться к FT Auth API. Проверьте адрес сервера и подключение."));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return AuthResult.Failure("FT_AUTH_TIMEOUT", Loc.T("FT Auth API не ответил вовремя. Повторите попытку."));
        }
        catch (JsonException)
        {
            return AuthResult.Failure("FT_AUTH_INVALID_RESPONSE", $"FT Auth API returned an unreadable {operationName} response.");
        }
    }

    private static bool TryBuildEndpoint(string? baseUrl, string relativePath, out Uri endpoint)
    {
        // Assigned first because an out parameter must be set on the false path too.
        endpoint = null!;
        if (!Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        endpoint = ApiEndpoint.Build(baseUrl, relativePath);
        return true;
    }

    private static async Task<AuthResult> MapHttpFailureAsync(
        HttpResponseMessage response,
        string operationName,
        CancellationToken cancellationToken)
    {
        var status = (int)response.StatusCode;
        var problem = await FtApiProblem.ReadAsync(response, cancellationToken);
        // Arms are tried top to bottom and the status half of the tuple is always discarded, so
        // each guard decides on status. 503 is excluded from the first arm so it reaches
        // FT_AUTH_UNAVAILABLE; 502 gives FT_AUTH_SERVER_ERROR. A 401 is mapped by problem code; a
        // 401 with an unlisted code, a 400 or a 404 falls to the last arm, which uses
        // problem.Title or, if that is blank, a message such as "FT Auth API login returned HTTP
        // 401.".
        return (status, problem.Code) switch
        {
            (_, _) when status >= 500 && status != (int)HttpStatusCode.ServiceUnavailable
                => AuthResult.Failure("FT_AUTH_SERVER_ERROR", problem.GenericMessage()),
            (_, _) when status == (int)HttpStatusCode.ServiceUnavailable
                => AuthResult.Failure("FT_AUTH_UNAVAILABLE", problem.GenericMessage()),
            (_, _) when status == (int)HttpStatusCode.TooManyRequests
                => AuthResult.Failure("FT_AUTH_RATE_LIMITED", problem.GenericMessage()),
            (_, "invalid_credentials") when status == (int)HttpStatusCode.Unauthorized
                => AuthResult.Failure("FT_AUTH_INVALID_CREDENTIALS", Loc.T("Неверный логин или пароль.")),
            (_, "player_inactive") when status == (int)HttpStatusCode.Unauthorized
                => AuthResult.Failure("FT_AUTH_ACCOUNT_INACTIVE", Loc.T("Аккаунт заблокирован или неактивен.")),
            (_, "invalid_mfa_code") when status == (int)HttpStatusCode.Unauthorized
                => AuthResult.Failure("FT_AUTH_MFA_INVALID", Loc.T("Неверный код подтверждения. Войдите заново и введите новый код.")),
            (_, "invalid_mfa_challenge") when status == (int)HttpStatusCode.Unauthorized
                => AuthResult.Failure("FT_AUTH_MFA_EXPIRED", Loc.T("Подтверждение входа истекло. Войдите заново.")),
            (_, "refresh_token_reuse" or "invalid_refresh_token" or "refresh_token_expired") when status == (int)HttpStatusCode.Unauthorized
                => AuthResult.Failure("FT_AUTH_SESSION_INVALID", Loc.T("Сессия истекла. Войдите заново.")),
            (_, "refresh_token_already_rotated") when status == (int)HttpStatusCode.Unauthorized
                => AuthResult.Failure(RefreshRaceCode, Loc.T("Сессия обновляется в другом окне. Повторите действие.")),
            _ => AuthResult.Failure(
                "FT_AUTH_HTTP_ERROR",
                string.IsNullOrWhiteSpace(problem.Title)
                    ? $"FT Auth API {operationName} returned HTTP {status}."
                    : problem.Title)
        };
    }

    private static AuthResult MapTokenResponse(TokenResponse? token, string? loginHint, string operationName)
    {
        // Checks run in order: null body, then MFA, then access token, so an MFA reply needs no
        // access token.
        if (token is null)
        {
            return AuthResult.Failure("FT_AUTH_EMPTY_RESPONSE", $"FT Auth API returned empty {operationName} response.");
        }

        if (token.MfaRequired)
        {
            // An MFA reply without a challenge token is a failure, because VerifyMfaAsync rejects
            // a blank challenge token anyway.
            if (string.IsNullOrWhiteSpace(token.MfaChallengeToken))
            {
                return AuthResult.Failure("FT_AUTH_MFA_CHALLENGE_MISSING", "FT Auth API required MFA but did not return challenge token.");
            }

            return AuthResult.MfaRequired(
                new AuthMfaChallenge(
                    token.MfaChallengeToken,
                    token.MfaExpiresAt,
                    token.MfaMethods?.ToArray() ?? Array.Empty<string>()),
                Loc.T("Для аккаунта включена MFA. Введите код подтверждения."));
        }

        if (string.IsNullOrWhiteSpace(token.AccessToken))
        {
            return AuthResult.Failure("FT_AUTH_TOKEN_MISSING", "FT Auth API did not return access token.");
        }

        // TryParse never throws; an unreadable token gives null subject and name and no roles.
        var claims = JwtClaims.TryParse(token.AccessToken);
        // Identity falls back from the JWT sub (if it parses as a GUID) to the response sessionId,
        // then to a fresh random GUID, which differs on every call.
        var userId = claims.SubjectGuid ?? token.SessionId ?? Guid.NewGuid();
        var displayName = claims.DisplayName ?? loginHint ?? "CalbeTia player";
        // ExpiresIn is in seconds and the time is measured from when this line runs: 3600 gives
        // now plus one hour, while 0, a negative value or a missing field (deserialised as 0)
        // gives now plus 900 seconds.
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn > 0 ? token.ExpiresIn : 900);
        var session = new UserSession(
            userId,
            displayName,
            SyneNix.Core.Auth.AuthProviderKind.CalbeTia,
            token.AccessToken,
            token.RefreshToken,
            expiresAt,
            claims.Roles);

        return AuthResult.Success(session);
    }

    public async Task<IReadOnlyList<RecommendationGroup>> GetRecommendationsAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsService.LoadAsync(cancellationToken);
        try
        {
            // The third argument to ApiEndpoint.Build is passed only on this call; the other
            // endpoints use the two-argument form.
            var groups = await httpClient.GetFromJsonAsync<IReadOnlyList<RecommendationGroup>>(
                ApiEndpoint.Build(settings.SyneNixApiBaseUrl, "catalog", "launcher/api/v1"),
                cancellationToken);
            return groups ?? Array.Empty<RecommendationGroup>();
        }
        catch
        {
            return Array.Empty<RecommendationGroup>();
        }
    }

    public async Task<IReadOnlyList<FriendGroup>> GetFriendGroupsAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsService.LoadAsync(cancellationToken);
        try
        {
            var groups = await httpClient.GetFromJsonAsync<IReadOnlyList<FriendGroup>>(
                ApiEndpoint.Build(settings.FtApiBaseUrl, "api/v1/player/me/social/groups"),
                cancellationToken);
            // A JSON null body and any failure both collapse to an empty list, so callers cannot
            // tell "no groups" from "request failed".
            return groups ?? Array.Empty<FriendGroup>();
        }
        catch
        {
            return Array.Empty<FriendGroup>();
        }
    }

    public async Task<ModPolicy> GetModPolicyAsync(string buildId, CancellationToken cancellationToken)
    {
        var settings = await settingsService.LoadAsync(cancellationToken);
        try
        {
            var policy = await httpClient.GetFromJsonAsync<ModPolicy>(
                ApiEndpoint.Build(settings.FtApiBaseUrl, $"api/v1/security/mod-policy/{Uri.EscapeDataString(buildId)}"),
                cancellationToken);
            // A null body gives a policy labelled "empty" and a failure gives one labelled
            // "offline"; both have empty collections and true as the final argument.
            return policy ?? new ModPolicy("empty", DateTimeOffset.UtcNow, new Dictionary<string, string>(), new HashSet<string>(), Array.Empty<string>(), true);
        }
        catch
        {
            return new ModPolicy("offline", DateTimeOffset.UtcNow, new Dictionary<string, string>(), new HashSet<string>(), Array.Empty<string>(), true);
        }
    }

    public async Task SubmitBuildManifestAsync(BuildManifest manifest, CancellationToken cancellationToken)
    {
        var settings = await settingsService.LoadAsync(cancellationToken);
        // Unlike the other calls this method has no catch: network errors, cancellation and
        // non-success statuses (via EnsureSuccessStatusCode) all reach the caller as exceptions.
        using var response = await httpClient.PostAsJsonAsync(
            ApiEndpoint.Build(settings.FtApiBaseUrl, "api/v1/security/build-manifest"),
            manifest,
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Request bodies are serialised by JsonContent.Create with its default options, so the wire
    /// names follow those options rather than attributes.
    /// </summary>
    private sealed record LoginBody(string Login, string Password, string DeviceName, string ClientType);

    private sealed record MfaVerifyBody(string ChallengeToken, string Code, string DeviceName);

    private sealed record RefreshBody(string RefreshToken, string DeviceName, string ClientType);

    /// <summary>
    /// Explicit JSON names make binding independent of serializer options; missing fields take
    /// defaults, so expiresIn is 0 and mfaRequired is false.
    /// </summary>
    private sealed record TokenResponse(
        [property: JsonPropertyName("accessToken")] string? AccessToken,
        [property: JsonPropertyName("refreshToken")] string? RefreshToken,
        [property: JsonPropertyName("tokenType")] string? TokenType,
        [property: JsonPropertyName("expiresIn")] int ExpiresIn,
        [property: JsonPropertyName("sessionId")] Guid? SessionId,
        [property: JsonPropertyName("mfaRequired")] bool MfaRequired,
        [property: JsonPropertyName("mfaChallengeToken")] string? MfaChallengeToken,
        [property: JsonPropertyName("mfaExpiresAt")] DateTimeOffset? MfaExpiresAt,
        [property: JsonPropertyName("mfaMethods")] IReadOnlyCollection<string>? MfaMethods);

    /// <summary>
    /// Claims read from the JWT payload for building a UserSession; missing or unparsable values
    /// stay null or empty.
    /// </summary>
    private sealed record JwtClaims(Guid? SubjectGuid, string? DisplayName, IReadOnlyList<string> Roles)
    {
        public static JwtClaims TryParse(string jwt)
        {
            try
            {
                // A token needs at least two dot-separated segments; only the second, the payload,
                // is decoded.
                var parts = jwt.Split('.');
                if (parts.Length < 2)
                {
                    return new JwtClaims(null, null, Array.Empty<string>());
                }

                var payload = Base64UrlDecode(parts[1]);
                using var document = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(payload));
                var root = document.RootElement;
                var subject = TryGetString(root, "sub");
                // preferred_username wins over name when both are present as strings.
                var displayName = TryGetString(root, "preferred_username") ?? TryGetString(root, "name");
                var roles = new List<string>();
                // The first claim name present wins, even if its value is neither an array nor a
                // string, in which case no roles are added.
                if (root.TryGetProperty("roles", out var rolesElement)
                    || root.TryGetProperty("role", out rolesElement)
                    || root.TryGetProperty("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", out rolesElement))
                {
                    if (rolesElement.ValueKind == JsonValueKind.Array)
                    {
                        // Null entries and blank strings are dropped from an array of roles.
                        roles.AddRange(rolesElement.EnumerateArray()
                            .Select(x => x.GetString())
                            .OfType<string>()
                            .Where(x => !string.IsNullOrWhiteSpace(x)));
                    }
                    else if (rolesElement.ValueKind == JsonValueKind.String)
                    {
                        var role = rolesElement.GetString();
                        if (role is not null)
                        {
                            roles.Add(role);
                        }
                    }
                }

                // A sub that is missing or not a GUID gives a null SubjectGuid, letting
                // MapTokenResponse fall back to the session id.
                return new JwtClaims(Guid.TryParse(subject, out var guid) ? guid : null, displayName, roles);
            }
            catch
            {
                // Any failure in decoding or parsing, including bad Base64 or invalid JSON, gives
                // empty claims instead of an exception.
                return new JwtClaims(null, null, Array.Empty<string>());
            }
        }

        private static string? TryGetString(JsonElement root, string name)
        {
            // Returns null for a missing property or one that is not a JSON string, such as a
            // number.
            return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        /// <summary>
        /// Converts the URL-safe alphabet and restores the '=' padding that JWT segments omit.
        /// </summary>
        private static byte[] Base64UrlDecode(string value)
        {
            var base64 = value.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: length 22 gets 2, 23 gets 1, 24 gets 0. A length like 21
            // gets 3 and is rejected by FromBase64String, which TryParse catches.
            var padding = (4 - base64.Length % 4) % 4;
            base64 = base64.PadRight(base64.Length + padding, '=');
            return Convert.FromBase64String(base64);
        }
    }
}
