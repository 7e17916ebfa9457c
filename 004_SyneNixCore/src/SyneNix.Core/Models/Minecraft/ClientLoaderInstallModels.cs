/*
 * Two immutable records describe installing a mod loader for one Minecraft version: the request
 * bundles the inputs and the result reports what was written.
 */
using System.Collections.Generic;

namespace SyneNix.Core.Models.Minecraft;

public sealed record ClientLoaderInstallRequest(
    string MinecraftVersion,
    MinecraftLoaderKind Loader,
    string LoaderVersion,
    string GameDirectory,
    string ResourceMirrorBaseUrl,
    string LegacyFmlLibraryBaseUrl,
    string JavaPath,
    bool ForceRedownload);

/// <summary>
/// The requested versions and loader are echoed back alongside what the install produced.
/// </summary>
public sealed record ClientLoaderInstallResult(
    string LaunchVersionId,
    string MinecraftVersion,
    MinecraftLoaderKind Loader,
    string LoaderVersion,
    string VersionJsonPath,
    IReadOnlyList<string> InstalledLibraries,
    IReadOnlyList<string> Warnings);
