/*
 * Records resource update results per phase and request, and reads them back as summaries, either
 * the latest one or a list.
 */
using SyneNix.Core.Models.Resources;

namespace SyneNix.Core.Services.Resources;

public interface IResourceUpdateDiagnosticsService
{
    Task RecordAsync(
        string phase,
        ResourceManifestRequest request,
        ResourceUpdateResult result,
        CancellationToken cancellationToken);

    Task<ResourceUpdateDiagnosticSummary> GetLatestAsync(CancellationToken cancellationToken);

    /// <summary>
    /// maxCount limits how many summaries come back.
    /// </summary>
    Task<IReadOnlyList<ResourceUpdateDiagnosticSummary>> ListAsync(int maxCount, CancellationToken cancellationToken);
}
