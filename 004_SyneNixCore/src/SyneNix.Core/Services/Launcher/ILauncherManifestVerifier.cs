using SyneNix.Core.Models.Launcher;

namespace SyneNix.Core.Services.Launcher;

/// <summary>
/// Keys are passed in on each call, so the caller decides which key set applies.
/// </summary>
public interface ILauncherManifestVerifier
{
    /// <summary>
    /// Verifies a manifest against the pinned signing keys.
    /// </summary>
    Task<ManifestVerificationResult> VerifyAsync(
        LauncherManifest manifest,
        IReadOnlyList<LauncherManifestKey> keys,
        CancellationToken cancellationToken);
}
