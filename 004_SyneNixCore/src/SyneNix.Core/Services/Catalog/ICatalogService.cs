/*
 * Read-only catalog queries: home recommendation groups, text search with a nullable
 * CatalogItemKind filter, and complete lists of servers and modpacks.
 */
using SyneNix.Core.Models.Catalog;

namespace SyneNix.Core.Services.Catalog;

public interface ICatalogService
{
    Task<IReadOnlyList<RecommendationGroup>> GetHomeRecommendationsAsync(
        CancellationToken cancellationToken);

    Task<IReadOnlyList<CatalogItem>> SearchAsync(
        string query,
        CatalogItemKind? kind,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ServerEntry>> GetServersAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<ModpackEntry>> GetModpacksAsync(CancellationToken cancellationToken);
}
