/*
 * Installs a client mod loader with progress reporting. ResolveLaunchVersionId synchronously maps
 * a Minecraft version, loader kind and loader version to the version id used at launch.
 */
using SyneNix.Core.Models.Minecraft;

namespace SyneNix.Core.Services.Minecraft;

public interface IClientLoaderInstallService
{
    Task<ClientLoaderInstallResult> InstallAsync(
        ClientLoaderInstallRequest request,
        IProgress<MinecraftInstallProgress> progress,
        CancellationToken cancellationToken);

    string ResolveLaunchVersionId(
        string minecraftVersion,
        MinecraftLoaderKind loader,
        string loaderVersion);
}
