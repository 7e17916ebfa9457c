using System.Collections.Generic;
using SyneNix.Core.Contracts.Domain;

namespace SyneNix.Core.Models.Mods;

public sealed record ModSearchRequest(
    string Query,
    LauncherContentType ContentType,
    string? MinecraftVersion,
    string? Loader,
    IReadOnlySet<ModSourceKind> Sources,
    string? Category = null,
    ModSearchSort Sort = ModSearchSort.Popularity);
