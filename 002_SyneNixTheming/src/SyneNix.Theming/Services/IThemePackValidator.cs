/*
 * Asynchronously checks a theme pack; a failed Result stops the runtime service from applying it.
 */
using SyneNix.Core.Common;
using SyneNix.Theming.Models;

namespace SyneNix.Theming.Services;

public interface IThemePackValidator
{
    Task<Result> ValidateAsync(
        ThemePack themePack,
        CancellationToken cancellationToken);
}
