/*
 * Parses, orders, formats and hashes launcher versions of the form major.minor.patch with an
 * optional -beta.N suffix. TryParse caps the input at 32 characters and then matches a generated
 * regex that rejects leading zeros and limits digit counts, so the int.Parse calls that follow can
 * neither fail nor overflow. CompareTo orders the three core parts numerically and then ranks a
 * beta below the same release without a beta. Equality and the hash use all four parts, so they
 * agree with a CompareTo result of zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SyneNix.Core.Updates;

/// <summary>Minimal semantic version: major.minor.patch with an optional beta number.</summary>
public readonly partial struct LauncherSemVer : IComparable<LauncherSemVer>, IEquatable<LauncherSemVer>
{
    public LauncherSemVer(int Major, int Minor, int Patch, int? Beta)
    {
        this.Major = Major;
        this.Minor = Minor;
        this.Patch = Patch;
        this.Beta = Beta;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public int? Beta { get; }

    public static bool TryParse(string? text, out LauncherSemVer version)
    {
        version = default;

        // The length check runs before the regex, so oversized input is refused without matching.
        if (text is null || text.Length > 32)
        {
            return false;
        }

        Match match = Pattern().Match(text);
        if (!match.Success)
        {
            return false;
        }

        int major = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        int minor = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        int patch = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        // The beta group is optional, so an unmatched group leaves Beta null rather than zero.
        int? beta = match.Groups[4].Success ? int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) : null;
        version = new LauncherSemVer(major, minor, patch, beta);
        return true;
    }

    public int CompareTo(LauncherSemVer other)
    {
        int result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;

        int? left = Beta;
        int? right = other.Beta;
        // Example: 1.2.0-beta.3 < 1.2.0-beta.10 because the beta numbers compare as integers.
        // 1.2.0-beta.10 < 1.2.0 because only the left side has a beta, which gives -1.
        return left.HasValue
            ? right.HasValue ? left.Value.CompareTo(right.Value) : -1
            : right.HasValue ? 1 : 0;
    }

    public static bool operator <=(LauncherSemVer left, LauncherSemVer right) => left.CompareTo(right) <= 0;

    public static bool operator >=(LauncherSemVer left, LauncherSemVer right) => left.CompareTo(right) >= 0;

    public override string ToString()
    {
        return Beta is int beta
            ? string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}-beta.{beta}")
            : string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
    }

    public bool Equals(LauncherSemVer other)
    {
        return Major == other.Major && Minor == other.Minor && Patch == other.Patch && Beta == other.Beta;
    }

    public override bool Equals(object? obj) => obj is LauncherSemVer other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = Major;
            hash = hash * -1521134295 + Minor;
            hash = hash * -1521134295 + Patch;
            // The unchecked block lets the multiplications wrap instead of throwing. A null Beta
            // hashes to 0 through Nullable<int>.GetHashCode.
            return hash * -1521134295 + Beta.GetHashCode();
        }
    }

    /// <summary>
    /// Each core part is 0, or 1 to 5 digits with no leading zero, so it is at most 99999. The beta
    /// part is at most 9999. \z refuses a trailing newline that $ would accept. The last argument
    /// is a 100 ms match timeout.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})(?:-beta\.(0|[1-9]\d{0,3}))?\z", RegexOptions.CultureInvariant, 100)]
    private static partial Regex Pattern();
}
