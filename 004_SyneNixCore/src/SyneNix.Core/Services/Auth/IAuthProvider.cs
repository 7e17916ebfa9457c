using SyneNix.Core.Auth;
using SyneNix.Core.Models.Auth;

namespace SyneNix.Core.Services.Auth;

/// <summary>
/// Контракт провайдера авторизации. Внутренний аккаунт, Microsoft и
/// существующий лаунчерный профиль реализуют один и тот же путь.
/// </summary>
public interface IAuthProvider
{
    /// <summary>
    /// Kind names which AuthProviderKind this implementation serves. DisplayName is separate text.
    /// </summary>
    AuthProviderKind Kind { get; }

    string DisplayName { get; }

    Task<AuthResult> AuthenticateAsync(AuthRequest request, CancellationToken cancellationToken);
}
