/*
 * Immutable records carry the outcome of mod dependency resolution and installation: each planned
 * file with its source, download URL and optional hashes, warnings, and per-project problems. A
 * resolution counts as complete unless a required problem exists.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyneNix.Core.Models.Mods;

public sealed record ModFilePlan(
    string ProjectId,
    ModSourceKind Source,
    LauncherContentType ContentType,
    string Name,
    string Version,
    string FileName,
    string DownloadUrl,
    string? Sha1,
    string? Sha512,
    IReadOnlyList<string> DependencyProjectIds,
    bool Required = true);

public sealed record ModResolutionProblem(
    string ProjectId,
    string Name,
    bool Required,
    string Reason);

public sealed record ModDependencyResolveResult(
    IReadOnlyList<ModFilePlan> Files,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ModResolutionProblem>? Problems = null)
{
    /// <summary>
    /// This is true when Problems is null, empty, or holds only optional entries. A single entry
    /// with Required set makes it false.
    /// </summary>
    public bool IsComplete => Problems is null || Problems.All(problem => !problem.Required);
}

public sealed record ModInstallResult(
    IReadOnlyList<string> InstalledFiles,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ModResolutionProblem>? SkippedOptional = null);
