/*
 * Asks to install one artifact under a root directory, optionally forcing a reinstall.
 */
namespace SyneNix.Core.Models.Java;

public sealed record JavaRuntimeInstallRequest(
    JavaRuntimeArtifact Artifact,
    string InstallRootDirectory,
    bool ForceReinstall = false);
