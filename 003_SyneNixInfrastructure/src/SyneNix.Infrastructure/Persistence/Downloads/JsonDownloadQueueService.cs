/*
 * Loads the download list once from the downloads JSON file, keeps it in memory newest first, and
 * writes it back after changes. Every public method takes the one-slot semaphore before touching
 * the cached list. Changed is raised only after the semaphore is released, so handlers run outside
 * it. On first load, items left Queued, Running or Paused are turned into Failed with a localized
 * interruption message. Finished entries are then trimmed toward MaxItems.
 */
using System.Linq;
using SyneNix.Core.Localization;
using System.Threading;
using SyneNix.Core.Models.Downloads;
using SyneNix.Core.Services.Downloads;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Downloads;

public sealed class JsonDownloadQueueService : IDownloadQueueService
{
    public const string InterruptedMessage = "Прервано: лаунчер был закрыт до завершения.";
    public const int MaxItems = 30;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private AppPaths _paths;
    private List<DownloadItem>? _items;

    public JsonDownloadQueueService(AppPaths paths)
    {
        _paths = paths;
    }

    public event EventHandler? Changed;

    public async Task<IReadOnlyList<DownloadItem>> GetItemsAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A copy is returned so callers never hold the cached list outside the gate.
            return (await LoadAsync(cancellationToken)).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task EnqueueAsync(DownloadItem item, CancellationToken cancellationToken) => UpsertAsync(item, cancellationToken);

    public async Task UpsertAsync(DownloadItem item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var items = await LoadAsync(cancellationToken);
            var existingIndex = items.FindIndex(existing => existing.Id == item.Id);
            // A write is needed only for a new item or a changed State. Progress-only updates to
            // an existing item stay in memory until some later write.
            var stateChanged = existingIndex < 0 || items[existingIndex].State != item.State;
            if (existingIndex >= 0)
            {
                items.RemoveAt(existingIndex);
            }
            // Inserting at index 0 keeps the list newest first, and Trim depends on that when it
            // removes from the end.
            items.Insert(0, item);
            // The non-short-circuit | makes Trim run even when stateChanged is already true.
            if (stateChanged | Trim(items))
            {
                await JsonFileStore.WriteAsync(_paths.DownloadsFile, items, cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task ClearCompletedAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var items = await LoadAsync(cancellationToken);
            items.RemoveAll(item => item.State is DownloadState.Completed or DownloadState.Failed);
            await JsonFileStore.WriteAsync(_paths.DownloadsFile, items, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<List<DownloadItem>> LoadAsync(CancellationToken cancellationToken)
    {
        // After the first load, the cached list is used and the file is not read again.
        if (_items is not null)
        {
            return _items;
        }

        var stored = await JsonFileStore.ReadAsync<List<DownloadItem>>(_paths.DownloadsFile, cancellationToken) ?? new();
        _items = stored
            .Where(item => item is not null)
            .Select(item => item.State is DownloadState.Queued or DownloadState.Running or DownloadState.Paused
                ? item with { State = DownloadState.Failed, ErrorMessage = Loc.T(InterruptedMessage) }
                : item)
            .ToList();
        // Trimming here is not written to disk. The file changes only at the next state change or
        // clear.
        Trim(_items);
        return _items;
    }
    private static bool Trim(List<DownloadItem> items)
    {
        var changed = false;
        // Walks from the oldest end and removes only Completed or Failed entries until the count
        // is at most MaxItems. With 32 items whose last three are finished, indices 31 and 30 go
        // and the loop stops at 30. Active items are never removed, so the list can stay above
        // MaxItems.
        for (var index = items.Count - 1; items.Count > MaxItems && index >= 0; index--)
        {
            if (items[index].State is DownloadState.Completed or DownloadState.Failed)
            {
                items.RemoveAt(index);
                changed = true;
            }
        }
        return changed;
    }
}
