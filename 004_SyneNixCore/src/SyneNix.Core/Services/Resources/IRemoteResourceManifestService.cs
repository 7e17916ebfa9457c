/*
 * Fetches a resource pack manifest for a request, wrapped in a Result.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;

namespace SyneNix.Core.Services.Resources;

public interface IRemoteResourceManifestService
{
    Task<Result<ResourcePackManifest>> GetManifestAsync(ResourceManifestRequest request, CancellationToken cancellationToken);
}
