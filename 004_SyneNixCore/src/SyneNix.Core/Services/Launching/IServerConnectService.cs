namespace SyneNix.Core.Services.Launching;

/// <summary>
/// Failures come back as result arms, so callers must inspect the result even when nothing throws.
/// </summary>
public interface IServerConnectService
{
    /// <summary>
    /// Runs the full join flow (handoff consume → prepare → launch → watch →
    /// write-back → play time → history/retention bookkeeping) with the same
    /// progress stages the Profile screen's play button shows. Returns
    /// <see cref="ServerConnectResult"/> either way - failures are data
    /// arms, never throws.
    /// </summary>
    Task<ServerConnectResult> ConnectAsync(
        string serverKey,
        IProgress<ServerConnectProgress> progress,
        CancellationToken cancellationToken);
}
