/*
 * Stores launcher accounts as a JSON list in the accounts file given by AppPaths. A read that
 * yields null is returned as an empty list. Saving and removing each reread the list, change it
 * and rewrite the whole file, all inside a lock on that file.
 */
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Services.Auth;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Accounts;

public sealed class JsonAccountStore : IAccountStore
{
    private AppPaths _paths;

    public JsonAccountStore(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task<IReadOnlyList<LauncherAccount>> GetAccountsAsync(CancellationToken cancellationToken) =>
        await JsonFileStore.ReadAsync<List<LauncherAccount>>(_paths.AccountsFile, cancellationToken) ?? new();

    public async Task SaveAccountAsync(LauncherAccount account, CancellationToken cancellationToken)
    {
        await JsonFileStore.LockedAsync(_paths.AccountsFile, async () =>
        {
            var accounts = (await GetAccountsAsync(cancellationToken)).ToList();
            // A saved account replaces any entry with the same Id. When its ExternalSubject is not
            // blank, it also replaces any entry with the same subject and Provider, so saving that
            // identity under a new Id leaves one entry.
            accounts.RemoveAll(x => x.Id == account.Id ||
                (!string.IsNullOrWhiteSpace(account.ExternalSubject)
                    && x.ExternalSubject == account.ExternalSubject && x.Provider == account.Provider));
            accounts.Add(account);
            await JsonFileStore.WriteAsync(_paths.AccountsFile, accounts, cancellationToken);
        }, cancellationToken);
    }

    public async Task RemoveAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        await JsonFileStore.LockedAsync(_paths.AccountsFile, async () =>
        {
            // Removing an id that is not present still rewrites the file, with the same contents.
            var accounts = (await GetAccountsAsync(cancellationToken)).Where(x => x.Id != accountId).ToList();
            await JsonFileStore.WriteAsync(_paths.AccountsFile, accounts, cancellationToken);
        }, cancellationToken);
    }
}
