/*
 * Obtains a game session for an FT account from the FT Launcher API and turns every outcome into
 * an FtMinecraftSessionResult with an error code and a localized message. IssueAsync reads the
 * caller's access token and the configured API base URL, then POSTs the client token to the
 * session endpoint. It maps 401, other error statuses, incomplete payloads, network failures,
 * timeouts and bad JSON to distinct codes. DescribeProblem supplies the text for error codes the
 * API reports, and IssueAsync also uses it for its fallback HTTP codes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Settings;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaLauncher;

/// <summary>
/// Holds no per-call state beyond its three injected dependencies, so each IssueAsync call reloads
/// settings and the token.
/// </summary>
public sealed class HttpFtMinecraftSessionService : IFtMinecraftSessionService
{
    private HttpClient httpClient;
    private ISettingsService settingsService;
    private IAccessTokenProvider accessTokenProvider;

    public HttpFtMinecraftSessionService(
        HttpClient httpClient,
        ISettingsService settingsService,
        IAccessTokenProvider accessTokenProvider
    )
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
        this.accessTokenProvider = accessTokenProvider;
    }

    public async Task<FtMinecraftSessionResult> IssueAsync(
        Guid clientToken,
        CancellationToken cancellationToken
    )
    {
        // A missing or blank token stops here before any network call, so the user is asked to
        // sign in rather than shown an HTTP error.
        string? accessToken = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if (String.IsNullOrWhiteSpace(accessToken))
        {
            return FtMinecraftSessionResult.Fail(
                "FT_SESSION_SIGN_IN_REQUIRED",
                Loc.T("Для игры с FT-аккаунтом требуется вход.")
            );
        }

        Core.Models.Settings.LauncherSettings settings = await settingsService.LoadAsync(
            cancellationToken
        );
        // The base URL must parse as absolute; a relative or empty setting fails early instead of
        // producing a broken request URI.
        if (!Uri.TryCreate(settings.SyneNixApiBaseUrl, UriKind.Absolute, out _))
        {
            return FtMinecraftSessionResult.Fail(
                "FT_SESSION_API_NOT_CONFIGURED",
                Loc.T("Адрес FT Launcher API не задан.")
            );
        }

        using HttpRequestMessage request = new HttpRequestMessage(
            HttpMethod.Post,
            CalbeTiaApi.ApiEndpoint.Build(
                settings.SyneNixApiBaseUrl,
                "minecraft/session",
                "launcher/api/v1"
            )
        )
        {
            Content = JsonContent.Create(new { clientToken = clientToken.ToString("N") }),
        };

        try
        {
            // The header is attached inside the try, so errors raised while sending it are caught
            // by the handlers below.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                accessToken
            );

            using HttpResponseMessage response = await httpClient.SendAsync(
                request,
                cancellationToken
            );
            // A 401 is checked before the problem body is read, so an expired session gets a
            // re-login hint whatever the body says.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return FtMinecraftSessionResult.Fail(
                    "FT_SESSION_UNAUTHORIZED",
                    Loc.T("Сессия FT истекла. Войдите заново.")
                );
            }

            if (!response.IsSuccessStatusCode)
            {
                FtApiProblem problem = await FtApiProblem.ReadAsync(response, cancellationToken);
                // Without an API code, the status becomes the code, so a 503 with no code yields
                // "HTTP_503".
                string errorCode = problem.Code ?? $"HTTP_{(int)response.StatusCode}";
                string message = DescribeProblem(errorCode, problem.Status);
                // Only the default branch of DescribeProblem starts with GenericPrefix, so this
                // detects an unmapped code and prefers the problem's own message when it has one.
                if (message.StartsWith(GenericPrefix, StringComparison.Ordinal))
                {
                    message = problem.GenericMessage() ?? message;
                }

                return FtMinecraftSessionResult.Fail(errorCode, problem.WithReference(message));
            }

            // Read with the JSON web defaults, so camelCase fields map onto the SessionResponse
            // properties.
            SessionResponse? payload = await response.Content.ReadFromJsonAsync<SessionResponse>(
                cancellationToken
            );
            // All fields except ClientToken are required; an empty UUID or a non-absolute
            // authlib-injector URL counts as an incomplete session.
            if (
                payload is null
                || String.IsNullOrWhiteSpace(payload.AccessToken)
                || payload.PlayerUuid == Guid.Empty
                || String.IsNullOrWhiteSpace(payload.PlayerName)
                || !Uri.TryCreate(payload.AuthlibInjectorUrl, UriKind.Absolute, out _)
            )
            {
                return FtMinecraftSessionResult.Fail(
                    "FT_SESSION_INVALID_RESPONSE",
                    Loc.T("FT Launcher API вернул неполную игровую сессию.")
                );
            }

            // If the server omits a client token, the 32-digit hex form that was sent is reused.
            return FtMinecraftSessionResult.Ok(
                new FtMinecraftSession(
                    payload.PlayerName,
                    payload.PlayerUuid,
                    payload.AccessToken,
                    payload.ClientToken ?? clientToken.ToString("N"),
                    payload.AuthlibInjectorUrl
                )
            );
        }
        catch (HttpRequestException)
        {
            return FtMinecraftSessionResult.Fail(
                "FT_SESSION_NETWORK",
                Loc.T("Не удалось подключиться к FT Launcher API.")
            );
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return FtMinecraftSessionResult.Fail(
                "FT_SESSION_TIMEOUT",
                Loc.T("FT Launcher API не ответил вовремя.")
            );
        }
        catch (JsonException)
        {
            return FtMinecraftSessionResult.Fail(
                "FT_SESSION_INVALID_RESPONSE",
                Loc.T("FT Launcher API вернул некорректный ответ.")
            );
        }
    }

    /// <summary>
    /// Re-evaluated on each access, so it matches the localized prefix the default branch of
    /// DescribeProblem produces.
    /// </summary>
    private static string GenericPrefix => Loc.T("Не удалось получить игровую сессию CalbeTia");

    /// <summary>
    /// Maps a CalbeTia `code` from the FT Launcher API to a user-facing message.
    /// It is the reliable signal; the HTTP status is only a fallback.
    /// </summary>
    public static string DescribeProblem(string code, int httpStatus)
    {
        // Known codes get fixed messages without the HTTP status; any other code, such as
        // "HTTP_500" with status 500, is formatted with GenericPrefix, the code and the status.
        return code switch
        {
            "minecraft_name_unavailable" => Loc.T(
                "Ваш игровой ник недоступен. Смените отображаемое имя в профиле CalbeTia."
            ),

            // An upstream CalbeTia fault. Distinct from "your nick is taken" on purpose.
            "provisioning_failed" or "drasl_secret_missing" => Loc.T(
                "Не удалось подготовить игровой профиль. Попробуйте ещё раз чуть позже."
            ),

            "drasl_authentication_failed"
            or "drasl_session_invalid"
            or "drasl_session_mismatch" => Loc.T(
                "Сервер авторизации игры отклонил вход. Попробуйте ещё раз или обратитесь в поддержку."
            ),

            "drasl_integration_disabled" => Loc.T(
                "Игровая авторизация CalbeTia сейчас отключена."
            ),
            "drasl_not_linked" => Loc.T(
                "Игровой профиль ещё не создан. Попробуйте ещё раз чуть позже."
            ),
            "ft_account_inactive" => Loc.T(
                "Ваш аккаунт CalbeTia заблокирован или не активирован."
            ),

            _ => Loc.F(
                "{0} (код {1}, HTTP {2}).",
                GenericPrefix,
                code,
                httpStatus
            ),
        };
    }

    /// <summary>
    /// Shape of the success body; ClientToken is the only optional field.
    /// </summary>
    private sealed record SessionResponse(
        string PlayerName,
        Guid PlayerUuid,
        string AccessToken,
        string? ClientToken,
        string AuthlibInjectorUrl
    );
}
