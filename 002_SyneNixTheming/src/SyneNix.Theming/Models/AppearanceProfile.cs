/*
 * Holds every appearance setting as an immutable record whose initializers are the defaults.
 * Normalize repairs loaded values: each string field not in its allowed list gets its default, the
 * theme id is checked against user and built-in themes, and the home layout goes through
 * HomeBlocks.Normalize. Unknown values are replaced rather than rejected, so the result is always
 * usable.
 */
using System.Linq;

namespace SyneNix.Theming.Models;

/// <summary>
/// The whole shareable appearance.
/// </summary>
public sealed record AppearanceProfile
{
    public const int CurrentSchema = 1;

    /// <summary>
    /// Pick compares allowed values with ordinal, case-sensitive matching, so "Compact" falls back
    /// to "normal".
    /// </summary>
    public static IReadOnlyList<string> Densities { get; } = ["compact", "normal", "comfortable"];
    public static IReadOnlyList<string> Radii { get; } = ["square", "small", "soft"];
    public static IReadOnlyList<string> HeadingFonts { get; } = ["inter", "system"];
    public static IReadOnlyList<string> EffectLevels { get; } = ["auto", "none", "simple", "full"];
    public static IReadOnlyList<string> NavStyles { get; } = ["side", "top"];

    /// <summary>Named accents plus "default"; a custom #RRGGBB is accepted as well.</summary>
    public static IReadOnlyList<string> AccentPresets { get; } =
        ["default", "teal", "emerald", "amber", "rose", "sky"];

    public int Schema { get; init; } = CurrentSchema;
    public string Theme { get; init; } = BuiltinThemes.Graphite;
    public string Accent { get; init; } = "default";
    public string Density { get; init; } = "normal";
    public string Radius { get; init; } = "soft";
    public string HeadingFont { get; init; } = "inter";
    public string Nav { get; init; } = "side";

    public bool SoundEnabled { get; init; }
    public int SoundVolume { get; init; } = 40;
    public bool SoundQuietInGame { get; init; } = true;
    public string Effects { get; init; } = "auto";

    /// <summary>Null means the default arrangement.</summary>
    public IReadOnlyList<HomeBlock>? Home { get; init; }

    public IReadOnlyList<HomeBlock> GetHome() => HomeBlocks.Normalize(Home); // never returns null

    /// <summary>Clamps unknown values to their default instead of rejecting them.</summary>
    public AppearanceProfile Normalize()
    {
        // Stamps the current schema whatever was loaded. Each later step reads this instance's
        // original properties and writes the result into the copy.
        AppearanceProfile result = this with { Schema = CurrentSchema };

        // An id that ThemeFiles.UserThemeId does not accept and that is no built-in id becomes
        // builtin:graphite, the first entry of BuiltinThemes.All.
        result = result with { Theme = ThemeFiles.UserThemeId(Theme) is { } ? Theme : BuiltinThemes.Find(Theme).Id };
        result = result with { Accent = NormalizeAccent(Accent) };
        result = result with { Density = Pick(Density, Densities, "normal") };
        result = result with { Radius = Pick(Radius, Radii, "soft") };
        result = result with { HeadingFont = Pick(HeadingFont, HeadingFonts, "inter") };
        result = result with { Effects = Pick(Effects, EffectLevels, "auto") };
        result = result with { Nav = Pick(Nav, NavStyles, "side") };
        // For example, 150 becomes 100 and -5 becomes 0.
        result = result with { SoundVolume = Math.Clamp(SoundVolume, 0, 100) };

        IReadOnlyList<HomeBlock> home = HomeBlocks.Normalize(Home);
        // A layout equal to the default is stored as null, and GetHome rebuilds the same list from
        // null.
        result = result with { Home = HomeBlocks.IsDefault(home) ? null : home };
        return result;
    }

    /// <summary>Custom hex colours are uppercased. Preset names stay as typed.</summary>
    public static string NormalizeAccent(string? accent)
    {
        // Presets are compared case-sensitively, so "Teal" is neither a preset nor a hex colour
        // and falls back to "default".
        if (accent is null || (!AccentPresets.Contains(accent, StringComparer.Ordinal)
                               && !RgbColor.TryParse(accent, out _)))
        {
            return "default";
        }
        string upper = accent.ToUpperInvariant();
        // Only hex values are uppercased, so "#1a2b3c" becomes "#1A2B3C", while a preset name is
        // returned as given.
        return upper.StartsWith('#') ? upper : accent;
    }

    private static string Pick(string? value, IReadOnlyList<string> allowed, string fallback) =>
        value is not null && allowed.Contains(value, StringComparer.Ordinal) ? value : fallback;
}
