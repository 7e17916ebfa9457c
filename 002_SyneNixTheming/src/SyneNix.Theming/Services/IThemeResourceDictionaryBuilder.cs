/*
 * Converts a theme pack into a read-only map of resource keys to values.
 */
using SyneNix.Theming.Models;

namespace SyneNix.Theming.Services;

public interface IThemeResourceDictionaryBuilder
{
    IReadOnlyDictionary<string, object> Build(
        ThemePack themePack);
}
