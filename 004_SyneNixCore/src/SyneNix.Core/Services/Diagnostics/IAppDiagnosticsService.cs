using SyneNix.Core.Models.Diagnostics;

namespace SyneNix.Core.Services.Diagnostics;

/// <summary>
/// Локальные технические отчёты об аварии или зависании лаунчера.
/// </summary>
public interface IAppDiagnosticsService
{
    /// <summary>
    /// Writes one report. Listing returns summaries, not full reports.
    /// </summary>
    Task<string> WriteCrashReportAsync(
        CrashReport report,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<CrashReportSummary>> ListCrashReportsAsync(
        CancellationToken cancellationToken);
}
