/*
 * Installs a Minecraft version with progress reporting. It can also inspect what is already
 * installed for a version id in a game directory, and build the classpath for that version id.
 */
using SyneNix.Core.Models.Minecraft;

namespace SyneNix.Core.Services.Minecraft;

public interface IMinecraftInstallService
{
    Task<MinecraftInstallResult> InstallAsync(
        MinecraftInstallRequest request,
        IProgress<MinecraftInstallProgress> progress,
        CancellationToken cancellationToken);

    Task<MinecraftInstallResult> InspectInstalledAsync(
        string versionId,
        string gameDirectory,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the classpath as a list of strings; versionId and gameDirectory are the same pair
    /// that InspectInstalledAsync takes.
    /// </summary>
    Task<IReadOnlyList<string>> BuildClasspathAsync(
        string versionId,
        string gameDirectory,
        CancellationToken cancellationToken);
}
