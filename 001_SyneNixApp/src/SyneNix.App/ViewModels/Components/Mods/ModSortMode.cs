/*
 * Names the four orders in which mods can be sorted.
 */
namespace SyneNix.App.ViewModels.Components.Mods;

public enum ModSortMode
{
    Popularity,
    Downloads,
    Rating,
    Alphabetical
}
