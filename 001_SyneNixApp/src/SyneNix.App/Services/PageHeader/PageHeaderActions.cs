using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Components.Shell;

namespace SyneNix.App.Services.PageHeader;

/// <summary>
/// Кнопки заголовка страницы: загрузки и уведомления открывают шторку активности,
/// настройки — страницу на маршруте "settings".
/// </summary>
public sealed class PageHeaderActions : IPageHeaderActions
{
    private readonly ShellActivityCenterViewModel _activityCenter;
    private readonly ISidebarNavigationService _pages;

    public PageHeaderActions(ShellActivityCenterViewModel activityCenter, ISidebarNavigationService pages)
    {
        ArgumentNullException.ThrowIfNull(activityCenter);
        ArgumentNullException.ThrowIfNull(pages);
        _activityCenter = activityCenter;
        _pages = pages;
    }

    public Task OpenDownloadsAsync(CancellationToken cancellationToken)
        => _activityCenter.OpenDownloadsAsync(cancellationToken);

    public Task OpenNotificationsAsync(CancellationToken cancellationToken)
        => _activityCenter.OpenNotificationsAsync(cancellationToken);

    public Task OpenSettingsAsync(CancellationToken cancellationToken)
        => _pages.NavigateAsync("settings", cancellationToken);
}
