/*
 * Declares the three page-header actions, each of which asynchronously opens downloads,
 * notifications or settings.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.App.Services.PageHeader;

public interface IPageHeaderActions
{
    Task OpenDownloadsAsync(CancellationToken cancellationToken);

    Task OpenNotificationsAsync(CancellationToken cancellationToken);

    Task OpenSettingsAsync(CancellationToken cancellationToken);
}
