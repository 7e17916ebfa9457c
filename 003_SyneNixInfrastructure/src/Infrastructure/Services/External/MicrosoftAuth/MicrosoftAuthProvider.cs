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
        var login = string.IsNullOrWhiteSpace(request.Login) ? "MicrosoftUser" : request.Login.Trim();
        var account = new LauncherAccount(
            Guid.NewGuid(),
            login,
            AuthProviderKind.Microsoft,
            externalId: $"ms:{login}",
            createdAt: DateTimeOffset.UtcNow);
        await _accountStore.SaveAccountAsync(account, cancellationToken);

        var session = new UserSession(
            account.Id,
            account.DisplayName,
            AuthProviderKind.Microsoft,
            accessToken: $"mock-ms-token-{Guid.NewGuid():N}",
            refreshToken: null,
            expiresAt: DateTimeOffset.UtcNow.AddHours(1),
            scopes: ["external"]);

        return AuthResult.Success(session);
    }
}
