/*
 * Lists the eight built-in themes and resolves one either by its "builtin:" id or by its LegacyId.
 * When nothing matches, it falls back to Graphite, the first entry.
 */
using System.Linq;

namespace SyneNix.Theming.Models;

public sealed record BuiltinTheme(string Id, string Palette, bool IsLight, string LegacyId);

public static class BuiltinThemes
{
    public const string Graphite = "builtin:graphite";
    public const string Light = "builtin:light";
    public const string Retro = "builtin:retro";
    public const string Contrast = "builtin:contrast";
    public const string Minimal = "builtin:minimal";
    public const string Pixel = "builtin:pixel";
    public const string Showcase = "builtin:showcase";
    public const string Workshop = "builtin:workshop";

    public static IReadOnlyList<BuiltinTheme> All { get; } =
    [
        new(Graphite, "Dark", false, "Dark"),
        new(Light, "Light", true, "Light"),
        new(Retro, "Retro", false, "Retro"),
        new(Contrast, "HighContrast", false, "HighContrast"),
        new(Minimal, "Minimal", true, "Minimal"),
        new(Pixel, "Pixel", false, "Pixel"),
        new(Showcase, "Showcase", false, "Showcase"),
        new(Workshop, "Workshop", true, "Workshop"),
    ];

    public static BuiltinTheme Default => All[0];

    /// <summary>
    /// Needs an exact ordinal match on Id; a null or unknown id returns Default.
    /// </summary>
    public static BuiltinTheme Find(string? id) =>
        All.FirstOrDefault(theme => string.Equals(theme.Id, id, StringComparison.Ordinal)) ?? Default;

    /// <summary>
    /// The legacy id is trimmed before an exact ordinal match, so " Light " finds builtin:light,
    /// but "light" does not.
    /// </summary>
    public static BuiltinTheme FromLegacy(string? legacyId) =>
        All.FirstOrDefault(theme =>
            string.Equals(theme.LegacyId, legacyId?.Trim(), StringComparison.Ordinal)) ?? Default;
}
