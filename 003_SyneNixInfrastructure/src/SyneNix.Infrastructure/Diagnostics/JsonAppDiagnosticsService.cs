using System.Text.Json;
using SyneNix.Core.Models.Diagnostics;
using SyneNix.Core.Services.Diagnostics;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Diagnostics;

/// <summary>Crash reports of the launcher, one JSON file each in logs/crashes (where the support report collects them).</summary>
public sealed class JsonAppDiagnosticsService : IAppDiagnosticsService
{
    private const int MaxReports = 20;

    private readonly AppPaths _paths;

    public JsonAppDiagnosticsService(AppPaths paths)
    {
        _paths = paths;
    }

    private string CrashDirectory => Path.Combine(_paths.LogsDirectory, "crashes");

    public async Task<string> WriteCrashReportAsync(CrashReport report, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        var path = Path.Combine(
            CrashDirectory,
            $"crash-{report.OccurredAtUtc:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.json");
        await JsonFileStore.WriteAsync(path, report, cancellationToken);

        foreach (var old in Directory.EnumerateFiles(CrashDirectory, "*.json")
                     .OrderByDescending(File.GetLastWriteTimeUtc)
                     .Skip(MaxReports))
        {
            try
            {
                File.Delete(old);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return path;
    }

    public async Task<IReadOnlyList<CrashReportSummary>> ListCrashReportsAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(CrashDirectory))
        {
            return [];
        }

        var summaries = new List<CrashReportSummary>();
        foreach (var path in Directory.EnumerateFiles(CrashDirectory, "*.json"))
        {
            CrashReport? report;
            try
            {
                report = await JsonFileStore.ReadAsync<CrashReport>(path, cancellationToken);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                continue;
            }
            if (report is not null)
            {
                summaries.Add(new CrashReportSummary(
                    Path.GetFileNameWithoutExtension(path),
                    report.OccurredAtUtc,
                    report.Context,
                    report.ExceptionType,
                    report.Message,
                    path));
            }
        }
        return summaries.OrderByDescending(x => x.OccurredAtUtc).ToList();
    }
}
