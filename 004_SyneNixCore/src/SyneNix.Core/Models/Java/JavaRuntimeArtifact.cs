/*
 * Describes one downloadable Java runtime package: its source, target platform, download location,
 * and optional checksums, size and license, which may be null.
 */
namespace SyneNix.Core.Models.Java;

/// <summary>
/// As a positional record, two artifacts holding identical values compare equal.
/// </summary>
public sealed record JavaRuntimeArtifact(
    JavaRuntimeProvider Provider,
    string RuntimeId,
    int MajorVersion,
    string Version,
    JavaRuntimePackageType PackageType,
    string OperatingSystem,
    string Architecture,
    Uri DownloadUri,
    string ArchiveFileName,
    string? ChecksumSha1,
    string? ChecksumSha256,
    long? SizeBytes,
    string? License,
    string SourceName);
