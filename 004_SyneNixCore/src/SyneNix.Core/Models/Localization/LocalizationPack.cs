/*
 * Immutable record of one culture's localization pack: schema, version, fallback cultures, string
 * table and signature.
 */
using SyneNix.Core.Models.Resources;

namespace SyneNix.Core.Models.Localization;

public sealed record LocalizationPack(
    string SchemaVersion,
    string Culture,
    string Version,
    IReadOnlyList<string> Fallback,
    IReadOnlyDictionary<string, string> Strings,
    ResourcePackSignature Signature);
