/*
 * Search query record: query text, content type, optional version, loader and category filters, a
 * set of sources, and popularity as the default sort.
 */
using System.Collections.Generic;

namespace SyneNix.Core.Models.Mods;

public sealed record ModSearchRequest(
    string Query,
    LauncherContentType ContentType,
    string? MinecraftVersion,
    string? Loader,
    IReadOnlySet<ModSourceKind> Sources,
    string? Category = null,
    ModSearchSort Sort = ModSearchSort.Popularity);
