/*
 * Mock Microsoft sign-in that makes no external call. Each call creates and saves a new account
 * from the requested login, then returns a successful one-hour session with a random token.
 * Repeated calls with the same login save separate accounts with different ids.
 */
using SyneNix.Core.Auth;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Auth;

namespace SyneNix.Infrastructure.Services.External.MicrosoftAuth;

/// <summary>
/// Mock-реализация входа через Microsoft.
/// Реального OAuth нет, только интерфейс под будущую интеграцию.
/// </summary>
public sealed class MicrosoftAuthProvider : IAuthProvider
{
    private IAccountStore _accountStore;

    public MicrosoftAuthProvider(IAccountStore accountStore)
    {
        _accountStore = accountStore;
    }

    public AuthProviderKind Kind => AuthProviderKind.Microsoft;
    public string DisplayName => "Microsoft";

    public async Task<AuthResult> AuthenticateAsync(AuthRequest request, CancellationToken cancellationToken)
    {
        // A blank or null login falls back to "MicrosoftUser"; any other login is trimmed.
        var login = string.IsNullOrWhiteSpace(request.Login) ? "MicrosoftUser" : request.Login.Trim();
        var account = new LauncherAccount(
            Guid.NewGuid(),
            login,
            AuthProviderKind.Microsoft,
            ExternalSubject: $"ms:{login}",
            CreatedAt: DateTimeOffset.UtcNow);
        // The account is saved before the session is built, so if the store throws, no session is
        // returned.
        await _accountStore.SaveAccountAsync(account, cancellationToken);

        // The session reuses the saved account's id and name, carries no refresh token and has
        // only the "external" role.
        var session = new UserSession(
            account.Id,
            account.DisplayName,
            AuthProviderKind.Microsoft,
            AccessToken: $"mock-ms-token-{Guid.NewGuid():N}",
            RefreshToken: null,
            ExpiresAt: DateTimeOffset.UtcNow.AddHours(1),
            Roles: ["external"]);

        return AuthResult.Success(session);
    }
}
