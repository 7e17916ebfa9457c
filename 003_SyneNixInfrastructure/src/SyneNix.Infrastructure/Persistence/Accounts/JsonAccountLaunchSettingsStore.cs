/*
 * Keeps each account's launch settings as entries in one JSON list stored under the app root.
 * Loading reads the whole file and returns the first entry whose AccountId matches. Saving reads,
 * replaces and rewrites the list inside a lock on that file.
 */
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Auth;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Accounts;

public sealed class JsonAccountLaunchSettingsStore : IAccountLaunchSettingsStore
{
    private AppPaths _paths;

    public JsonAccountLaunchSettingsStore(AppPaths paths)
    {
        _paths = paths;
    }

    private string FilePath => Path.Combine(_paths.Root, "account-launch-settings.json");

    public async Task<AccountLaunchSettings?> LoadAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var items = await JsonFileStore.ReadAsync<List<AccountLaunchSettings>>(FilePath, cancellationToken) ?? new();
        return items.FirstOrDefault(x => x.AccountId == accountId);
    }

    public async Task SaveAsync(AccountLaunchSettings settings, CancellationToken cancellationToken)
    {
        await JsonFileStore.LockedAsync(FilePath, async () =>
        {
            var items = await JsonFileStore.ReadAsync<List<AccountLaunchSettings>>(FilePath, cancellationToken) ?? new();
            // Every earlier entry for this account is removed before the new one is added, so
            // after a save the file holds exactly one entry for that id.
            items.RemoveAll(x => x.AccountId == settings.AccountId);
            items.Add(settings);
            await JsonFileStore.WriteAsync(FilePath, items, cancellationToken);
        }, cancellationToken);
    }
}
