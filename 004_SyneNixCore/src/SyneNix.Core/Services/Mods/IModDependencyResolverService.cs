/*
 * Both methods take the same request type. ResolveAsync returns the dependency result, and
 * InstallAsync installs while reporting progress as a double.
 */
using SyneNix.Core.Models.Mods;

namespace SyneNix.Core.Services.Mods;

public interface IModDependencyResolverService
{
    Task<ModDependencyResolveResult> ResolveAsync(
        ModDependencyResolveRequest request,
        CancellationToken cancellationToken);

    Task<ModInstallResult> InstallAsync(
        ModDependencyResolveRequest request,
        IProgress<double> progress,
        CancellationToken cancellationToken);
}
