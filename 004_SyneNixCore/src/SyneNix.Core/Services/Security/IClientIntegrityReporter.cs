/*
 * Builds a client integrity report from the launcher version, build id and manifest path.
 */
using SyneNix.Core.Models.Security;

namespace SyneNix.Core.Services.Security;

public interface IClientIntegrityReporter
{
    Task<ClientIntegrityReport> CreateReportAsync(
        string launcherVersion,
        string buildId,
        string manifestPath,
        CancellationToken cancellationToken);
}
