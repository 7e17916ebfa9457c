/*
 * Loads and saves the launcher settings as one LauncherSettings object.
 */
using SyneNix.Core.Models.Settings;

namespace SyneNix.Core.Services.Settings;

public interface ISettingsService
{
    Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken);

    Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken);
}
