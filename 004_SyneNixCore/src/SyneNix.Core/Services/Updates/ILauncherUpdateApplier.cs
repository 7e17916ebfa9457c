/*
 * Declares one asynchronous operation that starts applying a launcher update described by a
 * request.
 */
using SyneNix.Core.Models.Updates;

namespace SyneNix.Core.Services.Updates;

public interface ILauncherUpdateApplier
{
    Task<LauncherUpdateApplyResult> StartApplyAsync(
        LauncherUpdateApplyRequest request,
        CancellationToken cancellationToken);
}
