/*
 * Game version, loader, loader version and content list that a ServerEntry can carry through its
 * optional Game property.
 */
using System.Collections.Generic;

namespace SyneNix.Core.Models.Catalog;

public sealed record ServerGame(
    string MinecraftVersion,
    string Loader,
    string LoaderVersion,
    IReadOnlyList<ServerGameContent> Content);
