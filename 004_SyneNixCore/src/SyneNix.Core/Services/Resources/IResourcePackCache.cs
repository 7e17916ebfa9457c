/*
 * Caches two kinds of content: resource packs keyed by ResourcePackReference, and single assets
 * keyed by ResourceAsset. Each kind has get, store and delete. Stores read their content from a
 * Stream, and gets and stores return a Result.
 */
using System.IO;
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;

namespace SyneNix.Core.Services.Resources;

public interface IResourcePackCache
{
    Task<Result<CachedResourcePack>> TryGetPackAsync(ResourcePackReference reference, CancellationToken cancellationToken);

    Task<Result<CachedResourcePack>> StorePackAsync(
        ResourcePackReference reference,
        Stream content,
        CancellationToken cancellationToken);

    /// <summary>
    /// Delete returns no Result, unlike get and store, so a failed delete has no result value to
    /// inspect.
    /// </summary>
    Task DeletePackAsync(ResourcePackReference reference, CancellationToken cancellationToken);

    Task<Result<CachedResourceAsset>> TryGetAssetAsync(ResourceAsset asset, CancellationToken cancellationToken);

    Task<Result<CachedResourceAsset>> StoreAssetAsync(ResourceAsset asset, Stream content, CancellationToken cancellationToken);

    Task DeleteAssetAsync(ResourceAsset asset, CancellationToken cancellationToken);
}
