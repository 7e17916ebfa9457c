/*
 * Design-time page header with three breadcrumbs, a search placeholder and fixed badge counts. A
 * nested actions class lets the header buttons run without any real services.
 */
using SyneNix.App.Services.PageHeader;
using SyneNix.App.ViewModels.Components.PageHeader;

namespace SyneNix.App.DesignViewModels.Components.PageHeader;

public sealed class DesignPageHeaderViewModel : PageHeaderViewModel
{
    public DesignPageHeaderViewModel()
        : base(new DesignPageHeaderActions())
    {
        Configure(
        [
            new BreadcrumbDefinition("Главная"),
            new BreadcrumbDefinition("Сервера"),
            new BreadcrumbDefinition("CalbeTia Official")
        ],
        true,
        "Поиск серверов");

        NotificationCount = 3;
        ActiveDownloadCount = 1;
    }

    /// <summary>
    /// Every open request returns a completed task, so header buttons do nothing in previews.
    /// </summary>
    private sealed class DesignPageHeaderActions : IPageHeaderActions
    {
        public Task OpenDownloadsAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task OpenNotificationsAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task OpenSettingsAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
