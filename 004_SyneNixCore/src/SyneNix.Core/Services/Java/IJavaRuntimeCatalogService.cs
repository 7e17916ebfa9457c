/*
 * Queries a catalog of downloadable Java runtimes. SearchAsync returns the matching artifacts as a
 * list, and ResolveLatestAsync returns a single artifact for the same query type.
 */
using SyneNix.Core.Models.Java;

namespace SyneNix.Core.Services.Java;

public interface IJavaRuntimeCatalogService
{
    Task<IReadOnlyList<JavaRuntimeArtifact>> SearchAsync(JavaRuntimeQuery query, CancellationToken cancellationToken);

    Task<JavaRuntimeArtifact> ResolveLatestAsync(JavaRuntimeQuery query, CancellationToken cancellationToken);
}
