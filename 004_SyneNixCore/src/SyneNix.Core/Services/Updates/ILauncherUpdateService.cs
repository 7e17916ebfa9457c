/*
 * Declares a two-step update flow: CheckAsync returns update info for a version and channel, and
 * DownloadAndStageAsync takes such info, stages it under a root and reports double progress.
 */
using SyneNix.Core.Models.Updates;

namespace SyneNix.Core.Services.Updates;

public interface ILauncherUpdateService
{
    Task<LauncherUpdateInfo> CheckAsync(
        string currentVersion,
        string channel,
        CancellationToken cancellationToken);

    Task<LauncherUpdatePackage> DownloadAndStageAsync(
        LauncherUpdateInfo update,
        string stagingRoot,
        IProgress<double> progress,
        CancellationToken cancellationToken);
}
