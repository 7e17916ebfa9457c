/*
 * Caches resource pack manifests keyed by channel and culture. A read returns a Result, and a
 * store takes a manifest for the same channel and culture pair.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;

namespace SyneNix.Core.Services.Resources;

public interface IResourceManifestCache
{
    Task<Result<ResourcePackManifest>> TryGetManifestAsync(string channel, string culture, CancellationToken cancellationToken);

    Task StoreManifestAsync(string channel, string culture, ResourcePackManifest manifest, CancellationToken cancellationToken);
}
