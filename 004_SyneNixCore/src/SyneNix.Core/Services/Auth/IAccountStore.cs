/*
 * Persists LauncherAccount records: lists every account, saves one, or removes one by its account
 * id.
 */
using SyneNix.Core.Models.Auth;

namespace SyneNix.Core.Services.Auth;

public interface IAccountStore
{
    Task<IReadOnlyList<LauncherAccount>> GetAccountsAsync(CancellationToken cancellationToken);

    Task SaveAccountAsync(LauncherAccount account, CancellationToken cancellationToken);

    Task RemoveAccountAsync(Guid accountId, CancellationToken cancellationToken);
}
