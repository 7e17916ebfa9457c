/*
 * Immutable record describing a downloadable server package; RequiresInstallerRun is false unless
 * the caller passes it.
 */
namespace SyneNix.Core.Models.Servers;

public sealed record ServerPackage(
    LocalServerKind Kind,
    string MinecraftVersion,
    string LoaderVersion,
    string DownloadUrl,
    string FileName,
    string LaunchMode,
    bool RequiresInstallerRun = false);
