/*
 * Loads AccountLaunchSettings by account id; SaveAsync takes no separate account id, only the
 * settings object.
 */
using SyneNix.Core.Models.Auth;

namespace SyneNix.Core.Services.Auth;

public interface IAccountLaunchSettingsStore
{
    Task<AccountLaunchSettings> LoadAsync(Guid accountId, CancellationToken cancellationToken);

    Task SaveAsync(AccountLaunchSettings settings, CancellationToken cancellationToken);
}
