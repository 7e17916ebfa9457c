/*
 * Manages local server profiles keyed by Guid: create, install with progress, accept the EULA,
 * start, stop or kill. It also sends console commands and reads console output and players.
 * Properties and the whitelist can be read or saved. Several calls return the updated profile.
 */
using SyneNix.Core.Models.Servers;

namespace SyneNix.Core.Services.Servers;

public interface ILocalServerService
{
    Task<IReadOnlyList<LocalServerProfile>> GetProfilesAsync(CancellationToken cancellationToken);

    Task<LocalServerProfile> CreateProfileAsync(LocalServerProfile profile, CancellationToken cancellationToken);

    Task<LocalServerProfile> InstallAsync(Guid profileId, IProgress<double> progress, CancellationToken cancellationToken);

    Task AcceptEulaAsync(Guid profileId, CancellationToken cancellationToken);

    /// <summary>
    /// Reports the EULA state that AcceptEulaAsync sets.
    /// </summary>
    Task<bool> IsEulaAcceptedAsync(Guid profileId, CancellationToken cancellationToken);

    Task<LocalServerProfile> StartAsync(Guid profileId, CancellationToken cancellationToken);

    Task<LocalServerProfile> StopAsync(Guid profileId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a bool, unlike StopAsync and KillAsync, which return the profile; timeout bounds how
    /// long the stop may take.
    /// </summary>
    Task<bool> TryStopGracefullyAsync(Guid profileId, TimeSpan timeout, CancellationToken cancellationToken);

    Task<LocalServerProfile> KillAsync(Guid profileId, CancellationToken cancellationToken);

    Task SendCommandAsync(Guid profileId, string command, CancellationToken cancellationToken);

    Task<IReadOnlyList<ServerConsoleLine>> GetConsoleAsync(Guid profileId, CancellationToken cancellationToken);

    Task<IReadOnlyList<ServerProperty>> GetPropertiesAsync(Guid profileId, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a list of ServerProperty, the same type that GetPropertiesAsync returns.
    /// </summary>
    Task SavePropertiesAsync(Guid profileId, IReadOnlyList<ServerProperty> properties, CancellationToken cancellationToken);

    Task<IReadOnlyList<ServerPlayer>> GetPlayersAsync(Guid profileId, CancellationToken cancellationToken);

    Task<LocalServerProfile> UpdateProfileAsync(LocalServerProfile profile, CancellationToken cancellationToken);

    /// <summary>
    /// Takes a list of ServerPlayer, the same type that GetPlayersAsync returns.
    /// </summary>
    Task SetWhitelistAsync(Guid profileId, IReadOnlyList<ServerPlayer> players, CancellationToken cancellationToken);
}
