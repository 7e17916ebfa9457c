/*
 * Contract for applying a theme pack with a Result, and for removing it again through ResetAsync.
 */
using SyneNix.Core.Common;
using SyneNix.Theming.Models;

namespace SyneNix.Theming.Services;

public interface IThemeRuntimeService
{
    Task<Result> ApplyThemeAsync(
        ThemePack themePack,
        CancellationToken cancellationToken);

    Task ResetAsync();
}
