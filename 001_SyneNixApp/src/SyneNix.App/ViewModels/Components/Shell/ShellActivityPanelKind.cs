/*
 * Picks which activity panel the shell shows: downloads or notifications.
 */
namespace SyneNix.App.ViewModels.Components.Shell;

public enum ShellActivityPanelKind
{
    Downloads,
    Notifications
}
