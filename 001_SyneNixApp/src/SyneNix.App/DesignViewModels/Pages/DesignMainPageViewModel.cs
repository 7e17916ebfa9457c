/*
 * Design-time main page model that builds the real main page model from design sidebar, header,
 * play, servers and mods models. It seeds the activity center shared by the header and the page
 * with one running download and three notifications.
 */
using SyneNix.App.DesignViewModels.Components.Common;
using SyneNix.App.DesignViewModels.Components.Sidebar;
using SyneNix.App.DesignViewModels.Custom.Main;
using SyneNix.App.ViewModels.Components.Shell;
using SyneNix.App.ViewModels.Pages;
using SyneNix.Core.Models.Downloads;

namespace SyneNix.App.DesignViewModels.Pages;

public sealed class DesignMainPageViewModel : MainPageViewModel
{
    public DesignMainPageViewModel()
        : this(new ShellActivityCenterViewModel())
    {
    }

    /// <summary>
    /// The private constructor lets a single activity center instance reach both the header and the
    /// base page, and then be filled with samples; the public constructor creates it and chains
    /// here.
    /// </summary>
    private DesignMainPageViewModel(ShellActivityCenterViewModel activityCenter)
        : base(new DesignSidebarViewModel(), new DesignPageHeaderViewModel(activityCenter), new DesignPlayViewModel(), new DesignServersViewModel(), new DesignModsViewModel(), activityCenter)
    {
        // Sample running download; it gets a new Guid each time the model is constructed.
        activityCenter.Downloads.Add(new DownloadActivityItemViewModel(new DownloadItem(Guid.NewGuid(), "CalbeTia Modpack v2.3", "CalbeTia CDN", "preview.ftpack", 72_000_000, 0.62, DownloadState.Running, null)));
        activityCenter.Notifications.Add(new NotificationActivityItemViewModel("Сборка обновлена", "Для CalbeTia Modpack доступна новая версия.", "2 мин назад", true));
        activityCenter.Notifications.Add(new NotificationActivityItemViewModel("Сервер снова онлайн", "SkyFactory Community снова принимает игроков.", "15 мин назад", true));
        activityCenter.Notifications.Add(new NotificationActivityItemViewModel("Установка завершена", "Модификация JEI успешно установлена.", "Вчера", true));
    }
}
