/*
 * Resolves a server package for a server kind, Minecraft version and optional loader version.
 * DownloadAsync downloads that package into a target directory with progress and returns a string.
 */
using SyneNix.Core.Models.Servers;

namespace SyneNix.Core.Services.Servers;

public interface IServerJarProviderService
{
    Task<ServerPackage> ResolveAsync(LocalServerKind kind, string minecraftVersion, string? loaderVersion, CancellationToken cancellationToken);

    Task<string> DownloadAsync(ServerPackage package, string targetDirectory, IProgress<double> progress, CancellationToken cancellationToken);
}
