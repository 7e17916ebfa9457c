/*
 * Immutable records that describe a resource pack manifest: its launcher version bounds, rollout
 * percentage, optional signature, and theme, localization and asset entries, each located by URL
 * and SHA-256 hash. A further record pairs one of those references with a locally cached file.
 */
using System;
using System.Collections.Generic;

namespace SyneNix.Core.Models.Resources;

public sealed record ResourcePackManifest(
    string SchemaVersion,
    string PackId,
    string Version,
    string Channel,
    string MinLauncherVersion,
    string MaxLauncherVersion,
    ResourcePackReference? ThemePack,
    IReadOnlyList<ResourcePackReference> LocalizationPacks,
    IReadOnlyList<ResourceAsset> Assets,
    int RolloutPercentage,
    ResourcePackSignature? Signature)
{
    /// <summary>
    /// This is a compile-time constant, and it does not set the SchemaVersion value that each
    /// manifest carries.
    /// </summary>
    public const string CurrentSchemaVersion = "1.0";
}

public sealed record ResourcePackReference(
    string Id,
    ResourcePackKind Kind,
    string Version,
    string Url,
    string Sha256,
    bool Required,
    string? Culture,
    IReadOnlyList<string> Fallback);

public sealed record ResourceAsset(
    string Id,
    ResourceAssetKind Kind,
    string Url,
    string Sha256,
    long? Size);

public sealed record ResourcePackSignature(
    string Algorithm,
    string KeyId,
    string Value);

/// <summary>
/// Sha256 is stored separately from Reference.Sha256, so the two fields can hold different values.
/// </summary>
public sealed record CachedResourcePack(
    ResourcePackReference Reference,
    string FilePath,
    string Sha256,
    DateTimeOffset CachedAt);
