/*
 * Immutable search hit for one project from a mod source, carrying its display text, popularity,
 * links and access flags.
 */
namespace SyneNix.Core.Models.Mods;

public sealed record ModSearchResult(
    string Id,
    ModSourceKind Source,
    LauncherContentType ContentType,
    string Name,
    string Summary,
    string Author,
    string MinecraftVersion,
    string Loader,
    long Downloads,
    string ProjectUrl,
    bool RequiresApiKey,
    bool IsVerifiedSource,
    string? IconUrl = null,
    double? Rating = null,
    IReadOnlyList<string>? Categories = null);
