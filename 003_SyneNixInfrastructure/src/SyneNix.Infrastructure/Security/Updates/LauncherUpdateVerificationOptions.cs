namespace SyneNix.Infrastructure.Security.Updates;

/// <summary>The public keys an update manifest must be signed with, by key id.</summary>
public sealed class LauncherUpdateVerificationOptions
{
    /// <summary>
    /// Key ids match ordinally. The empty default lets no update verify.
    /// </summary>
    public IReadOnlyDictionary<string, string> TrustedPublicKeysPemByKeyId { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
}

/// <summary>
/// The product's update-signing public keys, pinned in the build. Their PEMs are not in this repository,
/// so the set is empty and every update package is refused as unverified.
/// </summary>
public static class PinnedUpdateKeys
{
    public static IReadOnlyDictionary<string, string> All { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The pinned keys less those that configuration disables (a key withdrawn after a leak).</summary>
    public static IReadOnlyDictionary<string, string> Without(IEnumerable<string> disabledKeyIds)
    {
        // Ids not pinned are ignored, and duplicates collapse.
        HashSet<string> disabled = new(disabledKeyIds, StringComparer.Ordinal);
        return All.Where(pair => !disabled.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
    }
}
