/*
 * Modpack install in two calls: CreateInstallPlanAsync produces an InstallPlan for a target
 * directory, and ExecuteInstallPlanAsync runs that plan, reporting progress as a double.
 */
using SyneNix.Core.Models.Builds;

namespace SyneNix.Core.Services.Builds;

public interface IModpackService
{
    Task<InstallPlan> CreateInstallPlanAsync(
        string modpackId,
        string targetDirectory,
        CancellationToken cancellationToken);

    Task ExecuteInstallPlanAsync(
        InstallPlan plan,
        IProgress<double> progress,
        CancellationToken cancellationToken);
}
