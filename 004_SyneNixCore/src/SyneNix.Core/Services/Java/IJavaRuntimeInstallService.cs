/*
 * Installs one Java runtime from a request, reports progress as it goes, and returns the runtime
 * as a managed runtime.
 */
using SyneNix.Core.Models.Java;

namespace SyneNix.Core.Services.Java;

public interface IJavaRuntimeInstallService
{
    Task<ManagedJavaRuntime> InstallAsync(
        JavaRuntimeInstallRequest request,
        IProgress<JavaRuntimeInstallProgress> progress,
        CancellationToken cancellationToken);
}
