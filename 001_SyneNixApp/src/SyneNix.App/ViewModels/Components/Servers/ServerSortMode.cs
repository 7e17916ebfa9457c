/*
 * Names the five orders in which servers can be sorted.
 */
namespace SyneNix.App.ViewModels.Components.Servers;

public enum ServerSortMode
{
    Ping,
    OnlinePlayers,
    Popularity,
    Rating,
    Newest
}
