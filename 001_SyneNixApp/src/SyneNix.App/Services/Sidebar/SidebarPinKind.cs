/*
 * Names the four kinds of item that can be pinned to the sidebar.
 */
namespace SyneNix.App.Services.Sidebar;

public enum SidebarPinKind
{
    Build,
    Server,
    SettingsSection,
    Mod
}
