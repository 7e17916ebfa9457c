using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Resources;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Resources;

/// <summary>The latest remote resource-pack updates, newest first, in resources/update-diagnostics.json.</summary>
public sealed class JsonResourceUpdateDiagnosticsService : IResourceUpdateDiagnosticsService
{
    private const int MaxRecords = 50;

    /// <summary>What GetLatestAsync answers before any update was recorded.</summary>
    private static readonly ResourceUpdateDiagnosticSummary None =
        new(string.Empty, DateTimeOffset.MinValue, "none", true, 0, 0, 0, null, null);

    private readonly AppPaths _paths;

    public JsonResourceUpdateDiagnosticsService(AppPaths paths)
    {
        _paths = paths;
    }

    private string FilePath => Path.Combine(_paths.Root, "resources", "update-diagnostics.json");

    public async Task RecordAsync(
        string phase,
        ResourceManifestRequest request,
        ResourceUpdateResult result,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(phase);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(result);
        var record = new ResourceUpdateDiagnosticRecord(
            Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, phase, request, result);
        await JsonFileStore.LockedAsync(FilePath, async () =>
        {
            var records = await ReadAsync(cancellationToken);
            records.Insert(0, record);
            await JsonFileStore.WriteAsync(FilePath, records.Take(MaxRecords).ToList(), cancellationToken);
        }, cancellationToken);
    }

    public async Task<ResourceUpdateDiagnosticSummary> GetLatestAsync(CancellationToken cancellationToken)
    {
        return (await ListAsync(1, cancellationToken)).FirstOrDefault() ?? None;
    }

    public async Task<IReadOnlyList<ResourceUpdateDiagnosticSummary>> ListAsync(int maxCount, CancellationToken cancellationToken)
    {
        if (maxCount <= 0)
        {
            return [];
        }

        var records = await ReadAsync(cancellationToken);
        return records.Take(maxCount).Select(Summarize).ToList();
    }

    private async Task<List<ResourceUpdateDiagnosticRecord>> ReadAsync(CancellationToken cancellationToken)
    {
        return await JsonFileStore.ReadAsync<List<ResourceUpdateDiagnosticRecord>>(FilePath, cancellationToken) ?? [];
    }

    private static ResourceUpdateDiagnosticSummary Summarize(ResourceUpdateDiagnosticRecord record)
    {
        var issues = record.Result.Issues ?? [];
        var first = issues.FirstOrDefault();
        return new ResourceUpdateDiagnosticSummary(
            record.Id,
            record.OccurredAtUtc,
            record.Phase,
            record.Result.Success,
            record.Result.PacksApplied,
            record.Result.AssetsCached,
            issues.Count,
            first?.Code,
            first?.Message);
    }
}
