/*
 * Immutable records carry a game version install's request, its progress reports by stage and item
 * count, and its result paths, libraries and classpath.
 */
namespace SyneNix.Core.Models.Minecraft;

/// <summary>
/// When omitted, ForceRedownload defaults to false and MaxParallelDownloads to eight.
/// </summary>
public sealed record MinecraftInstallRequest(
	string VersionId,
	string GameDirectory,
	string ResourceMirrorBaseUrl,
	string LegacyFmlLibraryBaseUrl,
	bool ForceRedownload = false,
	int MaxParallelDownloads = 8);

public sealed record MinecraftInstallProgress(
	MinecraftInstallStage Stage,
	string Message,
	int CompletedItems,
	int TotalItems,
	double Percent);

public sealed record MinecraftLibraryFile(
	string Name,
	string LocalPath,
	string Sha1,
	long SizeBytes,
	bool IsNative);

public sealed record MinecraftAssetIndex(
	string Id,
	string LocalPath,
	int ObjectCount);

/// <summary>
/// Libraries and ClasspathEntries are typed as read-only lists, so this record offers no way to add
/// or remove entries.
/// </summary>
public sealed record MinecraftInstallResult(
	string VersionId,
	string VersionJsonPath,
	string ClientJarPath,
	string NativesDirectory,
	string AssetsDirectory,
	string LoggingConfigPath,
	MinecraftAssetIndex AssetIndex,
	IReadOnlyList<MinecraftLibraryFile> Libraries,
	IReadOnlyList<string> ClasspathEntries);
