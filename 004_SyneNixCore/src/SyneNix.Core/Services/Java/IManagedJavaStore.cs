/*
 * Keeps the managed Java runtimes: list them, save one, and delete one by string id. FindBestAsync
 * looks up one runtime by minimum major version, operating system and architecture.
 */
using SyneNix.Core.Models.Java;

namespace SyneNix.Core.Services.Java;

public interface IManagedJavaStore
{
    Task<IReadOnlyList<ManagedJavaRuntime>> ListAsync(CancellationToken cancellationToken);

    Task SaveAsync(ManagedJavaRuntime runtime, CancellationToken cancellationToken);

    Task DeleteAsync(string id, CancellationToken cancellationToken);

    /// <summary>
    /// Both preferredProvider and the result are nullable, so callers must handle a missing match.
    /// </summary>
    Task<ManagedJavaRuntime?> FindBestAsync(
        int minimumMajorVersion,
        string operatingSystem,
        string architecture,
        JavaRuntimeProvider? preferredProvider,
        CancellationToken cancellationToken);
}
