/*
 * Immutable mod policy: an allowed SHA-256 per path, denied hashes and name fragments, and a flag
 * for blocking unknown mods.
 */
namespace SyneNix.Core.Models.Builds;

public sealed record ModPolicy(
    string PolicyId,
    DateTimeOffset IssuedAtUtc,
    IReadOnlyDictionary<string, string> AllowedSha256ByPath,
    IReadOnlySet<string> DeniedSha256,
    IReadOnlyList<string> DeniedNameFragments,
    bool BlockUnknownMods);
