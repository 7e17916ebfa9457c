/*
 * Keeps sessions keyed by account id. SaveAsync takes a UserSession, while LoadAsync and ListAsync
 * return StoredAuthSession. LoadAsync may return null, and the refresh token is read through its
 * own nullable call.
 */
using SyneNix.Core.Models.Auth;

namespace SyneNix.Core.Services.Auth;

/// <summary>
/// Хранение сессий аккаунтов.
/// </summary>
public interface IAuthSessionStore
{
    Task SaveAsync(UserSession session, CancellationToken cancellationToken);

    Task<StoredAuthSession?> LoadAsync(Guid accountId, CancellationToken cancellationToken);

    Task<string?> ReadRefreshTokenAsync(Guid accountId, CancellationToken cancellationToken);

    Task<IReadOnlyList<StoredAuthSession>> ListAsync(CancellationToken cancellationToken);

    Task DeleteAsync(Guid accountId, CancellationToken cancellationToken);
}
