/*
 * Parses Minecraft version names into comparable major, minor and patch triples for the Java
 * rules. Release names are read from their leading numbers, weekly snapshot names are mapped by
 * year to a release line, and anything else becomes a value above every real version. Comparison
 * goes field by field, and the four operators are built on CompareTo.
 */
using System.Text.RegularExpressions;

namespace SyneNix.Infrastructure.Services.Minecraft.Java;

public readonly record struct MinecraftVersionNumber(int Major, int Minor, int Patch) : IComparable<MinecraftVersionNumber>
{
    /// <summary>
    /// Sorts after every parsed release, so unrecognised names receive the newest-version rules.
    /// </summary>
    private static readonly MinecraftVersionNumber Newest = new(int.MaxValue, 0, 0);

    public static MinecraftVersionNumber Parse(string version)
    {
        var value = (version ?? string.Empty).Trim();

        // Snapshot form is a two-digit year, w, a two-digit week and one letter; e.g. 23w13a has
        // year 23 and maps to 1.20.0.
        var snapshot = Regex.Match(value, @"^(?<year>\d{2})w\d{2}[a-z]$", RegexOptions.IgnoreCase);
        if (snapshot.Success)
        {
            var year = int.Parse(snapshot.Groups["year"].Value);
            // Years 26 and later become year.0.0, so they fall under the 26.0.0 rules.
            return year switch
            {
                <= 16 => new MinecraftVersionNumber(1, 12, 0),
                <= 20 => new MinecraftVersionNumber(1, 16, 0),
                21 => new MinecraftVersionNumber(1, 18, 0),
                <= 23 => new MinecraftVersionNumber(1, 20, 0),
                <= 25 => new MinecraftVersionNumber(1, 21, 0),
                _ => new MinecraftVersionNumber(year, 0, 0)
            };
        }

        // Anchored only at the start, so suffixes still match: 1.20.5-pre1 gives 1.20.5, and 1.20
        // gives 1.20.0.
        var match = Regex.Match(value, @"^(?<major>\d+)\.(?<minor>\d+)(\.(?<patch>\d+))?");
        if (!match.Success)
        {
            return Newest;
        }

        return new MinecraftVersionNumber(
            int.Parse(match.Groups["major"].Value),
            int.Parse(match.Groups["minor"].Value),
            match.Groups["patch"].Success ? int.Parse(match.Groups["patch"].Value) : 0);
    }

    public int CompareTo(MinecraftVersionNumber other)
    {
        if (Major != other.Major)
        {
            return Major.CompareTo(other.Major);
        }
        if (Minor != other.Minor)
        {
            return Minor.CompareTo(other.Minor);
        }

        return Patch.CompareTo(other.Patch);
    }

    public static bool operator <(MinecraftVersionNumber left, MinecraftVersionNumber right) => left.CompareTo(right) < 0;
    public static bool operator >(MinecraftVersionNumber left, MinecraftVersionNumber right) => left.CompareTo(right) > 0;
    public static bool operator <=(MinecraftVersionNumber left, MinecraftVersionNumber right) => left.CompareTo(right) <= 0;
    public static bool operator >=(MinecraftVersionNumber left, MinecraftVersionNumber right) => left.CompareTo(right) >= 0;
}
