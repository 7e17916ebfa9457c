/*
 * Event data carrying the opened sidebar route and its breadcrumb titles; the constructor checks
 * both arguments before storing them.
 */
namespace SyneNix.App.Services.Sidebar;

/// <summary>Данные события открытия левого меню или его подменю.</summary>
public sealed class SidebarNavigatedEventArgs : EventArgs
{
    public SidebarNavigatedEventArgs(string route, IReadOnlyList<string> breadcrumbs)
    {
        // A null, empty or whitespace route throws, but an empty breadcrumb list is accepted and
        // stored uncopied.
        ArgumentException.ThrowIfNullOrWhiteSpace(route);
        ArgumentNullException.ThrowIfNull(breadcrumbs);
        Route = route;
        Breadcrumbs = breadcrumbs;
    }

    public string Route { get; }

    public IReadOnlyList<string> Breadcrumbs { get; }
}
