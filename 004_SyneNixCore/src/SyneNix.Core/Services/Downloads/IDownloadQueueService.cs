/*
 * Download queue contract: items are listed, enqueued, upserted or cleared once completed. Changed
 * carries no details, so a listener must call GetItemsAsync to see what changed.
 */
using SyneNix.Core.Models.Downloads;

namespace SyneNix.Core.Services.Downloads;

public interface IDownloadQueueService
{
    Task<IReadOnlyList<DownloadItem>> GetItemsAsync(CancellationToken cancellationToken);

    Task EnqueueAsync(
        DownloadItem item,
        CancellationToken cancellationToken);

    Task ClearCompletedAsync(CancellationToken cancellationToken);

    Task UpsertAsync(
        DownloadItem item,
        CancellationToken cancellationToken);

    event EventHandler? Changed;
}
