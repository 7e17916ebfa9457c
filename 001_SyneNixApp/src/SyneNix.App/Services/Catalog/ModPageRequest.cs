/*
 * Carries the catalog item shown on the "mod" route, null until Set.
 */
using SyneNix.App.ViewModels.Components.Mods;

namespace SyneNix.App.Services.Catalog;

public sealed class ModPageRequest
{
    public const string Route = "mod";

    public ModCatalogItemViewModel? Mod { get; private set; }

    public void Set(ModCatalogItemViewModel mod) => Mod = mod;
}
