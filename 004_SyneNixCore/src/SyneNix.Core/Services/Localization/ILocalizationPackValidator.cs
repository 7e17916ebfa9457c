/*
 * Checks a localization pack and reports the outcome as a Result rather than as a value.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Localization;

namespace SyneNix.Core.Services.Localization;

public interface ILocalizationPackValidator
{
    Task<Result> ValidateAsync(LocalizationPack pack, CancellationToken cancellationToken);
}
