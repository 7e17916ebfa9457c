/*
 * Describes an installed Java runtime: provider, version, package type, platform, home and
 * executable paths, install time and SHA-256 checksum.
 */
using System;

namespace SyneNix.Core.Models.Java;

public sealed record ManagedJavaRuntime(
    string Id,
    JavaRuntimeProvider Provider,
    int MajorVersion,
    string Version,
    JavaRuntimePackageType PackageType,
    string OperatingSystem,
    string Architecture,
    string HomeDirectory,
    string JavaExecutablePath,
    DateTimeOffset InstalledAtUtc,
    string ChecksumSha256,
    string SourceName);
