/*
 * Wraps the default launch service so that play time is recorded. Every member except LaunchAsync
 * passes straight through to the inner service, while LaunchAsync adds the finished game's elapsed
 * time to the instance once the game has exited.
 */
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Launching;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>
/// <see cref="DefaultGameLaunchService"/>, после выхода из игры прибавляющий время сессии к сборке.
/// </summary>
public sealed class TrackedGameLaunchService(DefaultGameLaunchService inner, IInstanceManagerService instances) : IGameLaunchService
{
    public Task<IReadOnlyList<GameInstance>> GetInstancesAsync(CancellationToken cancellationToken)
        => inner.GetInstancesAsync(cancellationToken);

    public Task<IReadOnlyList<JavaInstallation>> DetectJavaAsync(CancellationToken cancellationToken)
        => inner.DetectJavaAsync(cancellationToken);

    public Task<LaunchPlan> CreateLaunchPlanAsync(LaunchOptions options, CancellationToken cancellationToken)
        => inner.CreateLaunchPlanAsync(options, cancellationToken);

    public Task SaveInstanceAsync(GameInstance instance, CancellationToken cancellationToken)
        => inner.SaveInstanceAsync(instance, cancellationToken);

    public async Task<GameProcessResult> LaunchAsync(
        LaunchOptions options,
        IProgress<LaunchLogLine>? log,
        CancellationToken cancellationToken)
    {
        // If the inner launch throws, the exception propagates and no time is added.
        var result = await inner.LaunchAsync(options, log, cancellationToken);
        try
        {
            // CancellationToken.None keeps a cancelled launch token from dropping the time of a
            // game that already ran. Only IO and access errors are swallowed; anything else still
            // escapes.
            await instances.AddPlayTimeAsync(options.Instance.Id, result.Elapsed, result.FinishedAtUtc, CancellationToken.None);
        }
        // Игра уже завершилась: несохранённое время не должно скрывать её результат.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return result;
    }
}
