/*
 * Immutable records for a build's game version, loader, signature and per-mod file hashes.
 */
namespace SyneNix.Core.Models.Builds;

public sealed record ModFileHash(
    string RelativePath,
    string FileName,
    long SizeBytes,
    string Sha256,
    DateTimeOffset LastWriteTimeUtc);

public sealed record BuildManifest(
    string ManifestVersion,
    string BuildId,
    string MinecraftVersion,
    string Loader,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<ModFileHash> Mods,
    string Signature)
{
    /// <summary>
    /// Static, so it is neither a constructor parameter nor compared by record equality.
    /// </summary>
    public static string CurrentManifestVersion => "1.0";
}
