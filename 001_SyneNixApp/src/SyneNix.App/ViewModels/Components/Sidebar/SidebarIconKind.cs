/*
 * Names the nine icons that a sidebar entry can use.
 */
namespace SyneNix.App.ViewModels.Components.Sidebar;

public enum SidebarIconKind
{
    Play,
    Globe,
    Package,
    Cube,
    Server,
    Star,
    Settings,
    Friends,
    Library
}
