/*
 * Keeps the set of favorite server ids; SetFavoriteAsync adds or removes one id depending on
 * isFavorite.
 */
namespace SyneNix.Core.Services.Servers;

public interface IFavoriteServerStore
{
    Task<IReadOnlySet<string>> GetFavoriteServerIdsAsync(CancellationToken cancellationToken);

    Task SetFavoriteAsync(string serverId, bool isFavorite, CancellationToken cancellationToken);
}
