using SyneNix.Core.Models.Instances;

namespace SyneNix.Core.Services.Instances;

public interface IInstanceManagerService
{
    Task<IReadOnlyList<GameInstanceProfile>> GetProfilesAsync(CancellationToken cancellationToken);

    Task<GameInstanceProfile> CreateAsync(CreateInstanceRequest request, CancellationToken cancellationToken);

    Task<GameInstanceProfile> CloneAsync(Guid sourceInstanceId, string newName, CancellationToken cancellationToken);

    Task SaveAsync(GameInstanceProfile profile, CancellationToken cancellationToken);

    /// <summary>
    /// deleteFiles decides whether files on disk are removed along with the profile.
    /// </summary>
    Task DeleteAsync(Guid instanceId, bool deleteFiles, CancellationToken cancellationToken);

    /// <summary>
    /// Where instance profiles permanently live. Defaults to the platform data
    /// directory; users can move their launcher to a bigger drive from Settings
    /// without losing any profile or asset.
    /// </summary>
    Task<InstanceRootStatus> GetRootStatusAsync(Guid instanceId, CancellationToken cancellationToken);

    /// <summary>
    /// Adds one session's elapsed time; finishedAtUtc records when that session ended.
    /// </summary>
    Task AddPlayTimeAsync(Guid instanceId, TimeSpan elapsed, DateTimeOffset finishedAtUtc, CancellationToken cancellationToken);
}
