/*
 * Carries the executable, install, staging, backup and updater paths, plus restart arguments, for
 * applying a staged launcher update.
 */
namespace SyneNix.Core.Models.Updates;

/// <summary>
/// ExpectedSha256 and Version default to null, so callers may omit them.
/// </summary>
public sealed record LauncherUpdateApplyRequest(
    string CurrentExecutablePath,
    string InstallDirectory,
    string StagedPackagePath,
    string BackupDirectory,
    string UpdaterExecutablePath,
    IReadOnlyList<string> RestartArguments,
    string? ExpectedSha256 = null,
    string? Version = null);
