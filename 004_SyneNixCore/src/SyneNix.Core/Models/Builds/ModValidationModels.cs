/*
 * Immutable records for mod validation results (issues, an allow flag, the checked manifest) and
 * for install plans that list download URLs for a modpack.
 */
namespace SyneNix.Core.Models.Builds;

public sealed record ModValidationIssue(ModValidationSeverity Severity, string Code, string Message, string RelativePath);
public sealed record ModValidationResult(bool IsAllowed, IReadOnlyList<ModValidationIssue> Issues, BuildManifest Manifest);
public sealed record InstallPlan(string ModpackId, string TargetDirectory, string MinecraftVersion, string Loader, IReadOnlyList<string> DownloadUrls);
