/*
 * Declares the launch contract for game instances (plain launch, launch straight to a server, safe
 * launch) and a record pairing an instance with a game process and its exit task.
 */
using SyneNix.Core.Localization;

namespace SyneNix.Core.Services.Launching;

public interface IInstanceLaunchService
{
    Task<ServerConnectResult> LaunchAsync(Guid instanceId, IProgress<ServerConnectProgress> progress, CancellationToken cancellationToken);

    Task<ServerConnectResult> LaunchToServerAsync(Guid instanceId, string? serverAddress, IProgress<ServerConnectProgress> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Without an override, this ignores its arguments and returns a failed result with code
    /// SAFE_MODE_UNAVAILABLE.
    /// </summary>
    public Task<ServerConnectResult> LaunchSafeAsync(Guid instanceId, SafeLaunchOptions safe, IProgress<ServerConnectProgress> progress, CancellationToken cancellationToken)
        => Task.FromResult(ServerConnectResult.Fail("SAFE_MODE_UNAVAILABLE", Loc.T("Безопасный режим недоступен в этой версии лаунчера.")));
}

public sealed record RecoveredGame(Guid InstanceId, int ProcessId, Task Exited, DateTimeOffset StartedUtc = default);
