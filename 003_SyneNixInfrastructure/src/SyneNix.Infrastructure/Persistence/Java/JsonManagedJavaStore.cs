/*
 * Keeps managed Java runtimes as one JSON list in a single file. Reads drop entries whose
 * executable no longer exists and sort the rest. Save and delete each run a read-modify-write
 * inside a lock on that file. Lookups pick the best runtime for a given platform and minimum major
 * version.
 */
using SyneNix.Core.Models.Java;
using SyneNix.Core.Services.Java;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Java;

public sealed class JsonManagedJavaStore : IManagedJavaStore
{
    private readonly AppPaths _paths;

    public JsonManagedJavaStore(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task<IReadOnlyList<ManagedJavaRuntime>> ListAsync(CancellationToken cancellationToken)
    {
        var runtimes = await JsonFileStore.ReadAsync<List<ManagedJavaRuntime>>(_paths.ManagedJavaFile, cancellationToken)
            ?? [];

        // Sorts newest major version first, then by provider name, then by version string,
        // comparing strings case-insensitively.
        return runtimes
            .Where(x => File.Exists(x.JavaExecutablePath))
            .OrderByDescending(x => x.MajorVersion)
            .ThenBy(x => x.Provider.ToString(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Version, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task SaveAsync(ManagedJavaRuntime runtime, CancellationToken cancellationToken)
    {
        await JsonFileStore.LockedAsync(_paths.ManagedJavaFile, async () =>
        {
            // The list comes from ListAsync, so entries with a missing executable are left out of
            // the rewritten file.
            var list = (await ListAsync(cancellationToken)).ToList();
            // Ids are matched case-insensitively, so saving replaces any existing entry rather
            // than adding a duplicate.
            list.RemoveAll(x => string.Equals(x.Id, runtime.Id, StringComparison.OrdinalIgnoreCase));
            list.Add(runtime);
            await JsonFileStore.WriteAsync(_paths.ManagedJavaFile, list, cancellationToken);
        }, cancellationToken);
    }

    public async Task DeleteAsync(string id, CancellationToken cancellationToken)
    {
        await JsonFileStore.LockedAsync(_paths.ManagedJavaFile, async () =>
        {
            var list = (await ListAsync(cancellationToken)).ToList();
            var existing = list.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            list.RemoveAll(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // The file is rewritten before the home directory is removed. Any error while deleting
            // the directory is ignored, and the entry stays gone.
            await JsonFileStore.WriteAsync(_paths.ManagedJavaFile, list, cancellationToken);

            if (existing is not null && Directory.Exists(existing.HomeDirectory))
            {
                try
                {
                    Directory.Delete(existing.HomeDirectory, recursive: true);
                }
                catch
                {
                }
            }
        }, cancellationToken);
    }

    public async Task<ManagedJavaRuntime?> FindBestAsync(int minimumMajorVersion, string operatingSystem, string architecture, JavaRuntimeProvider? preferredProvider, CancellationToken cancellationToken)
    {
        var runtimes = await ListAsync(cancellationToken);

        // Prefers the chosen provider first, then the closest major version, then the newest
        // install. For example, with a minimum of 17, a version 17 runtime (distance 0) ranks
        // above 21 (distance 4).
        return runtimes
            .Where(x => x.MajorVersion >= minimumMajorVersion)
            .Where(x => string.Equals(x.OperatingSystem, operatingSystem, StringComparison.OrdinalIgnoreCase))
            .Where(x => string.Equals(x.Architecture, architecture, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => preferredProvider.HasValue && x.Provider == preferredProvider.Value)
            .ThenBy(x => Math.Abs(x.MajorVersion - minimumMajorVersion))
            .ThenByDescending(x => x.InstalledAtUtc)
            .FirstOrDefault();
    }
}
