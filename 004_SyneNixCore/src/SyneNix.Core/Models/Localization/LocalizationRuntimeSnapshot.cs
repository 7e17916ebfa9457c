/*
 * Immutable record of the loaded culture, its fallback chain, its strings, their source and the
 * load time.
 */
namespace SyneNix.Core.Models.Localization;

public sealed record LocalizationRuntimeSnapshot(
    string Culture,
    IReadOnlyList<string> FallbackChain,
    IReadOnlyDictionary<string, string> Strings,
    string Source,
    DateTimeOffset LoadedAt);
