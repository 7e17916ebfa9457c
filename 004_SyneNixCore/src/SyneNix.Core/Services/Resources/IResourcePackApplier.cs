/*
 * Applies one cached resource pack for a reference; Kind names the ResourcePackKind an
 * implementation handles.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;

namespace SyneNix.Core.Services.Resources;

public interface IResourcePackApplier
{
    ResourcePackKind Kind { get; }

    Task<Result> ApplyAsync(ResourcePackReference reference, CachedResourcePack cachedPack, CancellationToken cancellationToken);
}
