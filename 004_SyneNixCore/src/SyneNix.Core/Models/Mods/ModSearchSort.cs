/*
 * Sort orders for mod search; Popularity is the default (zero) value.
 */
namespace SyneNix.Core.Models.Mods;

public enum ModSearchSort
{
    Popularity,
    Downloads,
    Rating,
    Alphabetical,
}
