using SyneNix.Core.Models.Builds;

namespace SyneNix.Core.Services.Builds;

/// <summary>
/// Список доступных версий Minecraft и их установка.
/// </summary>
public interface IGameVersionService
{
    Task<IReadOnlyList<GameVersion>> GetAvailableVersionsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The progress scale is left to the implementation.
    /// </summary>
    Task InstallVersionAsync(
        string versionId,
        string targetDirectory,
        IProgress<double> progress,
        CancellationToken cancellationToken);
}
