/*
 * Tracks running game processes. AddAsync records the instance id, process id and process start
 * time, RemoveAsync drops an entry by instance and process id, and RecoverAsync returns the
 * recorded games.
 */
namespace SyneNix.Core.Services.Launching;

public interface IRunningGameRegistry
{
    Task AddAsync(Guid instanceId, int processId, DateTimeOffset processStartedUtc, CancellationToken cancellationToken);

    Task RemoveAsync(Guid instanceId, int processId, CancellationToken cancellationToken);

    Task<IReadOnlyList<RecoveredGame>> RecoverAsync(CancellationToken cancellationToken);
}
