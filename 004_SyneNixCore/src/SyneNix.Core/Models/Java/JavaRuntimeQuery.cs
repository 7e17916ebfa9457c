/*
 * Describes which Java runtime to look for: provider, major version, package type and platform.
 */
namespace SyneNix.Core.Models.Java;

/// <summary>
/// Prereleases default to excluded; the custom archive URL and its SHA-256 default to null.
/// </summary>
public sealed record JavaRuntimeQuery(
    JavaRuntimeProvider Provider,
    int MajorVersion,
    JavaRuntimePackageType PackageType,
    string OperatingSystem,
    string Architecture,
    bool IncludePrerelease = false,
    string? CustomArchiveUrl = null,
    string? CustomChecksumSha256 = null);
