/*
 * Immutable records carry mod data: details hold links and a version list, and each version lists
 * the game versions and loaders it targets.
 */
namespace SyneNix.Core.Models.Mods;

public sealed record ModDetails(string? Description, string? License, DateTimeOffset? UpdatedAt, IReadOnlyList<ModLink> Links, IReadOnlyList<ModVersionInfo> Versions);

public sealed record ModLink(string Title, Uri Url);

public sealed record ModVersionInfo(string Name, string Number, string Type, DateTimeOffset? PublishedAt, IReadOnlyList<string> GameVersions, IReadOnlyList<string> Loaders);

/// <summary>
/// Record equality compares the Entries list by reference, not item by item, so two requests with
/// equal entries in separate lists are unequal.
/// </summary>
public sealed record ModDependencyResolveRequest(string MinecraftVersion, string Loader, string TargetDirectory, IReadOnlyList<ModGroupEntry> Entries, bool IncludeOptionalDependencies, bool ForceRedownload);
