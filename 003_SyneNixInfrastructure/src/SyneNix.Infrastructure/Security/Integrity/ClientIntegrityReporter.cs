using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SyneNix.Core.Models.Security;
using SyneNix.Core.Services.Builds;
using SyneNix.Core.Services.Security;

namespace SyneNix.Infrastructure.Security.Integrity;

/// <summary>
/// A report of a build's saved manifest: each mod's path with its SHA-256 as evidence, and as the manifest's hash the
/// SHA-256 of the lines <c>path\tsha256\n</c> in ordinal path order, which the server can recompute from the manifest.
/// </summary>
public sealed class ClientIntegrityReporter : IClientIntegrityReporter
{
    private readonly IIntegrityService _integrity;

    public ClientIntegrityReporter(IIntegrityService integrity)
    {
        _integrity = integrity;
    }

    public async Task<ClientIntegrityReport> CreateReportAsync(
        string launcherVersion,
        string buildId,
        string manifestPath,
        CancellationToken cancellationToken)
    {
        var manifest = await _integrity.LoadManifestAsync(manifestPath, cancellationToken);
        // Only a manifest saved for this exact build may be reported, compared ordinally.
        if (!string.Equals(manifest.BuildId, buildId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"The manifest '{manifestPath}' belongs to build '{manifest.BuildId}', not '{buildId}'.");
        }

        // Duplicate paths keep their first entry, so ToDictionary below cannot throw on them.
        // Ordinal order and lowercase hex make the hashed text depend only on the set of mods, not
        // on their order or hex case.
        var mods = manifest.Mods
            .DistinctBy(mod => mod.RelativePath, StringComparer.Ordinal)
            .OrderBy(mod => mod.RelativePath, StringComparer.Ordinal)
            .Select(mod => (mod.RelativePath, Sha256: mod.Sha256.ToLowerInvariant()))
            .ToList();
        // Each mod gives one line, e.g. "sub/a.jar\t3f…\n". The report hash is SHA-256 over the
        // UTF-8 of all lines joined.
        var lines = string.Concat(mods.Select(mod => $"{mod.RelativePath}\t{mod.Sha256}\n"));
        return new ClientIntegrityReport(
            launcherVersion,
            RuntimeInformation.OSDescription,
            buildId,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(lines))),
            DateTimeOffset.UtcNow,
            mods.ToDictionary(mod => mod.RelativePath, mod => mod.Sha256, StringComparer.Ordinal));
    }
}
