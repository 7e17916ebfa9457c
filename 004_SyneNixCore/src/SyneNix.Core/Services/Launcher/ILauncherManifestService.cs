using SyneNix.Core.Models.Launcher;

namespace SyneNix.Core.Services.Launcher;

public interface ILauncherManifestService
{
    /// <summary>
    /// The public manifest needs no access token, unlike the personal manifest and DRASL status.
    /// </summary>
    Task<LauncherManifest> GetPublicManifestAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<LauncherManifestKey>> GetManifestKeysAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Персональный слой публикации: отдаётся только участникам элитной группы комьюнити.
    /// </summary>
    Task<LauncherManifest> GetPersonalManifestAsync(string accessToken, CancellationToken cancellationToken);

    /// <summary>
    /// DRASL-статус нового лаунчера: предложен ли переход и ссылка на конкретную
    /// версию.
    /// </summary>
    Task<LauncherDraslStatus> GetDraslStatusAsync(string accessToken, CancellationToken cancellationToken);
}
