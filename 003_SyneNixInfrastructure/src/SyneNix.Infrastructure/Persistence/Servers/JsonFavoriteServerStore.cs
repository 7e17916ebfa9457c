using SyneNix.Core.Services.Servers;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Servers;

public sealed class JsonFavoriteServerStore : IFavoriteServerStore
{
    private readonly AppPaths _paths;

    public JsonFavoriteServerStore(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task<IReadOnlySet<string>> GetFavoriteServerIdsAsync(CancellationToken cancellationToken)
    {
        return await ReadAsync(cancellationToken);
    }

    public async Task SetFavoriteAsync(string serverId, bool isFavorite, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverId);
        await JsonFileStore.LockedAsync(_paths.FavoriteServersFile, async () =>
        {
            var ids = await ReadAsync(cancellationToken);
            if (isFavorite ? ids.Add(serverId) : ids.Remove(serverId))
            {
                await JsonFileStore.WriteAsync(
                    _paths.FavoriteServersFile,
                    ids.Order(StringComparer.Ordinal).ToList(),
                    cancellationToken);
            }
        }, cancellationToken);
    }

    private async Task<HashSet<string>> ReadAsync(CancellationToken cancellationToken)
    {
        var ids = await JsonFileStore.ReadAsync<List<string>>(_paths.FavoriteServersFile, cancellationToken) ?? [];
        return new HashSet<string>(ids.Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.Ordinal);
    }
}
