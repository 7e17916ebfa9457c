/*
 * Immutable record that combines launcher, OS, build and manifest-hash strings with a creation
 * timestamp and a read-only string-to-string evidence map.
 */
namespace SyneNix.Core.Models.Security;

public sealed record ClientIntegrityReport(
    string LauncherVersion,
    string Os,
    string BuildId,
    string ManifestSha256,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyDictionary<string, string> Evidence);
