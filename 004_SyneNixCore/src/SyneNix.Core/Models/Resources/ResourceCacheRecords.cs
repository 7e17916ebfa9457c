/*
 * Immutable records for a cached asset file, the outcome of a resource update and its issues, and
 * diagnostics that either keep the full request and result or flatten the result into counts.
 */
namespace SyneNix.Core.Models.Resources;

public sealed record CachedResourceAsset(
    ResourceAsset Asset,
    string FilePath,
    string Sha256,
    DateTimeOffset CachedAt);

public sealed record ResourceUpdateResult(
    bool Success,
    int PacksApplied,
    int AssetsCached,
    IReadOnlyList<ResourceUpdateIssue> Issues)
{
    /// <summary>
    /// Set once at initialization, so every access returns the same successful result with zero
    /// counts and no issues.
    /// </summary>
    public static ResourceUpdateResult EmptySuccess { get; } = new(true, 0, 0, Array.Empty<ResourceUpdateIssue>());
}

/// <summary>
/// ResourceId defaults to null, so an issue can be reported without naming a resource.
/// </summary>
public sealed record ResourceUpdateIssue(
    string Code,
    string Message,
    string? ResourceId = null);

public sealed record ResourceUpdateDiagnosticRecord(
    string Id,
    DateTimeOffset OccurredAtUtc,
    string Phase,
    ResourceManifestRequest Request,
    ResourceUpdateResult Result);

public sealed record ResourceUpdateDiagnosticSummary(
    string Id,
    DateTimeOffset OccurredAtUtc,
    string Phase,
    bool Success,
    int PacksApplied,
    int AssetsCached,
    int IssueCount,
    string? FirstIssueCode,
    string? FirstIssueMessage);
