/*
 * Downloads a resource pack or a single asset and returns it as the same cached types
 * IResourcePackCache uses, wrapped in a Result.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;

namespace SyneNix.Core.Services.Resources;

public interface IResourcePackDownloader
{
    Task<Result<CachedResourcePack>> DownloadPackAsync(ResourcePackReference reference, CancellationToken cancellationToken);

    Task<Result<CachedResourceAsset>> DownloadAssetAsync(ResourceAsset asset, CancellationToken cancellationToken);
}
