/*
 * Immutable named mod collection for one game version and loader; record equality compares Entries
 * by reference.
 */
namespace SyneNix.Core.Models.Mods;

public sealed record ModGroup(
    Guid Id,
    string Name,
    string Description,
    string MinecraftVersion,
    string Loader,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<ModGroupEntry> Entries);
