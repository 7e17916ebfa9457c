/*
 * Minecraft install stages, declared from ResolveVersion (the zero default) to Complete.
 */
namespace SyneNix.Core.Models.Minecraft;

public enum MinecraftInstallStage
{
    ResolveVersion,
    DownloadVersionJson,
    DownloadClientJar,
    DownloadLibraries,
    ExtractNatives,
    DownloadAssets,
    DownloadLoggingConfig,
    Complete,
}
