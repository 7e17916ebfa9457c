/*
 * Declares an asynchronous check of a package file at a path, given the update information it
 * belongs to.
 */
using SyneNix.Core.Models.Updates;

namespace SyneNix.Core.Services.Updates;

public interface ILauncherUpdatePackageVerifier
{
    Task<LauncherUpdateVerificationResult> VerifyAsync(
        string packagePath,
        LauncherUpdateInfo update,
        CancellationToken cancellationToken);
}
