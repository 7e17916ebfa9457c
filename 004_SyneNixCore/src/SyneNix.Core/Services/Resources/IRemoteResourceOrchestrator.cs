/*
 * Applies resources for a manifest request in two ways, cached or refreshed. Each way returns a
 * ResourceUpdateResult.
 */
using SyneNix.Core.Models.Resources;

namespace SyneNix.Core.Services.Resources;

public interface IRemoteResourceOrchestrator
{
    Task<ResourceUpdateResult> ApplyCachedAsync(ResourceManifestRequest request, CancellationToken cancellationToken);

    Task<ResourceUpdateResult> RefreshAsync(ResourceManifestRequest request, CancellationToken cancellationToken);
}
