/*
 * Design-time page header built on the real PageHeaderActions. It uses an activity center created
 * from null arguments and a new SidebarNavigationService. The constructor configures three
 * breadcrumbs, search text and a tag list, and sets the notification and download counts.
 */
using SyneNix.App.Services.PageHeader;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Components.Common;
using SyneNix.App.ViewModels.Components.Shell;

namespace SyneNix.App.DesignViewModels.Components.Common;

public sealed class DesignPageHeaderViewModel : PageHeaderViewModel
{
    /// <summary>
    /// The parameterless constructor is the one the designer can call. It passes an activity center
    /// whose four arguments are all null.
    /// </summary>
    public DesignPageHeaderViewModel()
        : this(new ShellActivityCenterViewModel(null, null, null, null))
    {
    }

    public DesignPageHeaderViewModel(ShellActivityCenterViewModel activityCenter) 
        : base(new PageHeaderActions(activityCenter, new SidebarNavigationService()))
    {
        // The arguments are positional: the breadcrumbs, a flag, a placeholder, null, an empty
        // string and the tag array, in the order the base Configure expects.
        Configure(
        [
            new BreadcrumbDefinition("Главная"),
            new BreadcrumbDefinition("Сервера"),
            new BreadcrumbDefinition("CalbeTia Official"),
        ],
        true,
        "Поиск серверов", null, "",  new[] { "SkyBlock", "Выживание", "PvP", "Мини-игры", "Технологии", "Квесты", "Без грифа", "Для друзей" });

        NotificationCount = 3;
        ActiveDownloadCount = 1;
    }
}
