/*
 * Lists game instances and detected Java installations, and builds a launch plan from launch
 * options. It also launches the game, streaming its log lines through a progress callback.
 */
using SyneNix.Core.Models.Launching;

namespace SyneNix.Core.Services.Launching;

public interface IGameLaunchService
{
    Task<IReadOnlyList<GameInstance>> GetInstancesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<JavaInstallation>> DetectJavaAsync(CancellationToken cancellationToken);

    /// <summary>
    /// CreateLaunchPlanAsync and LaunchAsync take the same LaunchOptions type, so one options
    /// object can serve both calls.
    /// </summary>
    Task<LaunchPlan> CreateLaunchPlanAsync(LaunchOptions options, CancellationToken cancellationToken);

    Task<GameProcessResult> LaunchAsync(
        LaunchOptions options,
        IProgress<LaunchLogLine> log,
        CancellationToken cancellationToken);

    Task SaveInstanceAsync(GameInstance instance, CancellationToken cancellationToken);
}
