/*
 * Immutable record of a game version, its release time and whether it is installed.
 */
namespace SyneNix.Core.Models.Builds;

public sealed record GameVersion(
    string Id,
    string Type,
    string Url,
    DateTimeOffset ReleaseTime,
    bool Installed);
