/*
 * Implements the catalog service by passing recommendation requests to the API client and
 * answering the other queries from fixed data. Search fetches the recommendation groups, flattens
 * their items and filters them in memory, so its results depend entirely on what the client
 * returns. The server and modpack lists are built anew on each call and never use the client.
 */
using SyneNix.Core.Models.Catalog;
using SyneNix.Core.Services.Catalog;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Testing.Mock;

public sealed class MockCatalogService : ICatalogService
{
    /// <summary>
    /// Only source of catalog items, used directly for recommendations and indirectly by search.
    /// </summary>
    private readonly IFtApiClient _apiClient;

    public MockCatalogService(IFtApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public Task<IReadOnlyList<RecommendationGroup>> GetHomeRecommendationsAsync(CancellationToken cancellationToken)
    {
        return _apiClient.GetRecommendationsAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CatalogItem>> SearchAsync(string query, CatalogItemKind? kind, CancellationToken cancellationToken)
    {
        // Flattens every group into one sequence with no de-duplication, so an item placed in two
        // groups is returned twice.
        var results = (await GetHomeRecommendationsAsync(cancellationToken)).SelectMany(x => x.Items);

        // A null kind means no kind filter is applied.
        if (kind is not null)
        {
            results = results.Where(x => x.Kind == kind);
        }

        // An empty or whitespace query skips text filtering, so with a null kind every recommended
        // item is returned.
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Case-insensitive substring match on the title, the description or any tag: for
            // example, the query "rpg" matches an item tagged "RPG-Pack".
            results = results.Where(x =>
                x.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.Tags.Any(t => t.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        // The filters above are deferred, and the spread runs them once into a concrete list.
        return [.. results];
    }

    public Task<IReadOnlyList<ServerEntry>> GetServersAsync(CancellationToken cancellationToken)
    {
        // The list is built with the same three entries on every call.
        return Task.FromResult<IReadOnlyList<ServerEntry>>([
            new ServerEntry(
                Id: "srv-ft-survival",
                Name: "FT Survival",
                Address: "play.mc-network.example:25565",
                Version: "1.20.1",
                Online: 73,
                Slots: 150,
                RequiresFtAuth: true,
                IsOnline: true,
                Tags: ["survival", "forge", "fabric"]
            ),
            new ServerEntry(
                Id: "srv-ft-rpg",
                Name: "FT RPG Frontier",
                Address: "rpg.mc-network.example:25565",
                Version: "1.20.1",
                Online: 18,
                Slots: 80,
                RequiresFtAuth: true,
                IsOnline: true,
                Tags: ["rpg", "whitelist"]
            ),
            new ServerEntry(
                Id: "srv-ft-test",
                Name: "FT Test Lab",
                Address: "test.mc-network.example:25565",
                Version: "1.20.1",
                Online: 4,
                Slots: 20,
                RequiresFtAuth: true,
                IsOnline: true,
                Tags: ["dev", "qa"]
            )
        ]);
    }

    public Task<IReadOnlyList<ModpackEntry>> GetModpacksAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult<IReadOnlyList<ModpackEntry>>([
            new ModpackEntry(
                Id: "pack-ft-core",
                Name: "FT Core Pack",
                MinecraftVersion: "1.20.1",
                Loader: "Forge",
                ManifestUrl: "https://cdn.mc-network.example/modpacks/ft-core/manifest.json",
                SizeBytes: 700L * 1024 * 1024,
                RequiredServers: ["srv-ft-survival"]
            ),
            new ModpackEntry(
                Id: "pack-ft-rpg",
                Name: "FT RPG Pack",
                MinecraftVersion: "1.20.1",
                Loader: "Fabric",
                ManifestUrl: "https://cdn.mc-network.example/modpacks/ft-rpg/manifest.json",
                SizeBytes: 500L * 1024 * 1024,
                RequiredServers: ["srv-ft-rpg"]
            )
        ]);
    }
}
