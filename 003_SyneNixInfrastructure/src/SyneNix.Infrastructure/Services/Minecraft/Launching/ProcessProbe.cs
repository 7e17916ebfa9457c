/*
 * Abstracts reading a process's start time and awaiting its exit, both looked up by process id.
 */
namespace SyneNix.Infrastructure.Launching;

public interface IProcessProbe
{
    DateTimeOffset? StartedUtc(int processId);
    Task WaitForExitAsync(int processId, CancellationToken cancellationToken);
}
