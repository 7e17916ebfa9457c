using System.Globalization;
using System.Text.RegularExpressions;

namespace SyneNix.Core.Updates;

/// <summary>
/// Launcher release/beta version. The channel is encoded in the number:
/// releases are <c>2.2.1</c>, beta <c>5</c> of the next release <c>2.2.2</c> is
/// <c>2.2.2-beta.5</c>. A beta is older than the release carrying the same
/// number, so comparing needs no channel logic. Anything unknown (the PendingUpdate
/// recovery marker, garbage) is simply not a version: callers must never
/// default it to version 0, they have to fall back to their own comparison.
/// </summary>
public readonly partial record struct LauncherSemVer(int Major, int Minor, int Patch, int? Beta) : IComparable<LauncherSemVer>
{
    /// <summary>
    /// The digit caps (five per part, four for beta) keep every value within int. Banning leading
    /// zeros gives each version exactly one spelling. \z, unlike $, rejects a trailing newline. The
    /// match timeout is 100 ms.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})(?:-beta\.(0|[1-9]\d{0,3}))?\z", RegexOptions.CultureInvariant, 100)]
    private static partial Regex Pattern();

    public static bool TryParse(string? text, out LauncherSemVer version)
    {
        version = default;
        // The longest accepted text is 27 characters: 17 for the numbers and 10 for "-beta.NNNN".
        // The cap only rejects input that could never match, before the regex runs.
        if (text is null || text.Length > 32)
        {
            return false;
        }

        Match match = Pattern().Match(text);
        if (!match.Success)
        {
            return false;
        }

        // Cannot overflow or throw, because the pattern already limits each group to a few digits.
        int major = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
            minor = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
            patch = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        int? beta = match.Groups[4].Success
            ? int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture)
            : null;
        version = new LauncherSemVer(major, minor, patch, beta);
        return true;
    }

    public bool IsPrerelease => Beta is not null;

    public static LauncherSemVer Parse(string text) =>
        TryParse(text, out LauncherSemVer version)
            ? version
            : throw new FormatException($"Not a launcher version: {text}");

    /// <summary>
    /// Orders releases above the beta cycle of the same number: <c>2.2.2</c> is
    /// newer than every <c>2.2.2-beta.N</c>, which are newer than <c>2.2.1</c>.
    /// </summary>
    public int CompareTo(LauncherSemVer other)
    {
        int comparison = Major.CompareTo(other.Major);
        if (comparison == 0)
        {
            comparison = Minor.CompareTo(other.Minor);
        }

        if (comparison == 0)
        {
            comparison = Patch.CompareTo(other.Patch);
        }

        if (comparison != 0)
        {
            return comparison;
        }

        // The release (no beta) sorts above every beta of the same number.
        return (Beta, other.Beta) switch
        {
            (null, null) => 0,
            (null, _) => 1,
            (_, null) => -1,
            (var ours, var theirs) => ours!.Value.CompareTo(theirs!.Value),
        };
    }

    public static bool operator <(LauncherSemVer left, LauncherSemVer right) =>
        left.CompareTo(right) < 0;

    public static bool operator >(LauncherSemVer left, LauncherSemVer right) =>
        left.CompareTo(right) > 0;

    public static bool operator <=(LauncherSemVer left, LauncherSemVer right) =>
        left.CompareTo(right) <= 0;

    public static bool operator >=(LauncherSemVer left, LauncherSemVer right) =>
        left.CompareTo(right) >= 0;

    /// <summary>
    /// On a tie, the left argument is returned.
    /// </summary>
    public static LauncherSemVer Max(LauncherSemVer left, LauncherSemVer right) =>
        left >= right ? left : right;

    /// <summary>
    /// Invariant culture keeps the output readable by TryParse.
    /// </summary>
    public override string ToString() =>
        Beta is int beta
            ? string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}-beta.{beta}")
            : string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
}
