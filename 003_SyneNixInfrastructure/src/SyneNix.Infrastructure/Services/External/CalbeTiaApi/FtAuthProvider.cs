/*
 * Authenticates through the FT API client by choosing one of three paths from the request. MFA
 * verification runs when the extra data holds both a challenge token and a code, token refresh
 * runs when it holds a refresh token, and password login runs otherwise. A request for any other
 * provider kind fails before any API call. When the result is authenticated and carries a session,
 * the account is written to the account store, and the session is also saved when a session store
 * was supplied. Failed results are returned unchanged and nothing is stored.
 */
using SyneNix.Core.Auth;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Auth;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaApi;

public sealed class FtAuthProvider : IAuthProvider
{
    private readonly IFtApiClient _apiClient;
    private readonly IAccountStore _accountStore;
    private readonly IAuthSessionStore? _sessionStore;

    public FtAuthProvider(IFtApiClient apiClient, IAccountStore accountStore, IAuthSessionStore? sessionStore = null)
    {
        _apiClient = apiClient;
        _accountStore = accountStore;
        _sessionStore = sessionStore;
    }

    public AuthProviderKind Kind => AuthProviderKind.CalbeTia;

    public string DisplayName => "FT API";

    public async Task<AuthResult> AuthenticateAsync(AuthRequest request, CancellationToken cancellationToken)
    {
        if (request.Provider is not AuthProviderKind.CalbeTia)
        {
            return AuthResult.Failure("AUTH_PROVIDER_MISMATCH", Loc.T("Неверный провайдер авторизации."));
        }

        // MFA is checked before refresh, so a request carrying all three keys goes to MFA
        // verification. The null-forgiving Extra lookups depend on the predicates having already
        // confirmed that those keys exist with non-blank values.
        var result = IsMfaRequest(request)
            ? await _apiClient.VerifyMfaAsync(request.Extra!["mfaChallengeToken"], request.Extra["mfaCode"], request.Login, cancellationToken)
            : IsRefreshRequest(request)
                ? await _apiClient.RefreshAsync(request.Extra!["refreshToken"], request.Login, cancellationToken)
                : await LoginAsync(request, cancellationToken);
        if (!result.IsAuthenticated || result.Session is null)
        {
            return result;
        }

        await SaveAccountAsync(result.Session, cancellationToken);
        if (_sessionStore is not null)
        {
            await _sessionStore.SaveAsync(result.Session, cancellationToken);
        }

        return result;
    }

    private Task<AuthResult> LoginAsync(AuthRequest request, CancellationToken cancellationToken)
    {
        // An empty or whitespace password fails locally without calling the API.
        return string.IsNullOrWhiteSpace(request.Password)
            ? Task.FromResult(AuthResult.Failure("FT_PASSWORD_REQUIRED", Loc.T("Для FT API требуется пароль.")))
            : _apiClient.LoginAsync(request.Login, request.Password, cancellationToken);
    }

    private async Task SaveAccountAsync(UserSession session, CancellationToken cancellationToken)
    {
        // The account id also serves as the stored identifier string, formatted "D" (hyphenated,
        // no braces), and the save time is taken in UTC.
        await _accountStore.SaveAccountAsync(new LauncherAccount(
            session.AccountId,
            session.DisplayName,
            AuthProviderKind.CalbeTia,
            session.AccountId.ToString("D"),
            DateTimeOffset.UtcNow), cancellationToken);
    }

    private static bool IsMfaRequest(AuthRequest request)
    {
        return request.Extra is not null
               && request.Extra.TryGetValue("mfaChallengeToken", out var token)
               && request.Extra.TryGetValue("mfaCode", out var code)
               && !string.IsNullOrWhiteSpace(token)
               && !string.IsNullOrWhiteSpace(code);
    }

    private static bool IsRefreshRequest(AuthRequest request)
    {
        return request.Extra is not null
               && request.Extra.TryGetValue("refreshToken", out var token)
               && !string.IsNullOrWhiteSpace(token);
    }
}
