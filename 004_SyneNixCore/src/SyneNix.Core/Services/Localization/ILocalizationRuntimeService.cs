/*
 * Holds the active localization state as a snapshot in Current. Switching culture or applying a
 * pack returns a snapshot wrapped in a Result. Translate looks up a key synchronously.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Localization;

namespace SyneNix.Core.Services.Localization;

public interface ILocalizationRuntimeService
{
    LocalizationRuntimeSnapshot Current { get; }

    Task<Result<LocalizationRuntimeSnapshot>> UseCultureAsync(string culture, CancellationToken cancellationToken);

    Task<Result<LocalizationRuntimeSnapshot>> ApplyPackAsync(LocalizationPack pack, CancellationToken cancellationToken);

    string Translate(string key);
}
