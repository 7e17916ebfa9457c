using SyneNix.Core.Models.Notifications;
using SyneNix.Core.Services.Notifications;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Services.Notifications;

/// <summary>
/// Keeps notifications newest first in notifications.json under the app root, with at most
/// MaxNotifications entries.
/// </summary>
public sealed class JsonNotificationService : INotificationService
{
    private const int MaxNotifications = 100;

    private readonly AppPaths _paths;

    public JsonNotificationService(AppPaths paths)
    {
        _paths = paths;
    }

    public event EventHandler? Changed;

    private string FilePath => Path.Combine(_paths.Root, "notifications.json");

    public async Task<IReadOnlyList<LauncherNotification>> GetAllAsync(CancellationToken cancellationToken)
    {
        return await JsonFileStore.ReadAsync<List<LauncherNotification>>(FilePath, cancellationToken) ?? [];
    }

    /// <summary>Puts the notification on top; false when it replaced an earlier one with the same DedupKey.</summary>
    public async Task<bool> PublishAsync(LauncherNotification notification, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notification);
        var replaced = false;
        await ChangeAsync(items =>
        {
            if (!string.IsNullOrWhiteSpace(notification.DedupKey))
            {
                // A blank DedupKey never replaces anything. Otherwise, every earlier entry with
                // the same key is removed.
                replaced = items.RemoveAll(x => string.Equals(x.DedupKey, notification.DedupKey, StringComparison.Ordinal)) > 0;
            }
            items.Insert(0, notification);
            return true;
        }, cancellationToken);
        return !replaced;
    }

    public Task MarkAllReadAsync(CancellationToken cancellationToken)
    {
        return ChangeAsync(items =>
        {
            // Returning false skips both the write and the Changed event.
            if (items.All(x => x.IsRead))
            {
                return false;
            }
            for (var index = 0; index < items.Count; index++)
            {
                items[index] = items[index] with { IsRead = true };
            }
            return true;
        }, cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        return ChangeAsync(items =>
        {
            var any = items.Count > 0;
            items.Clear();
            return any;
        }, cancellationToken);
    }

    private async Task ChangeAsync(Func<List<LauncherNotification>, bool> change, CancellationToken cancellationToken)
    {
        // The read, the change and the write all run inside JsonFileStore.LockedAsync for this
        // path.
        var changed = await JsonFileStore.LockedAsync(FilePath, async () =>
        {
            var items = await JsonFileStore.ReadAsync<List<LauncherNotification>>(FilePath, cancellationToken) ?? [];
            if (!change(items))
            {
                return false;
            }
            // Newest entries are at the front, so Take drops the oldest. For example, 100 stored
            // plus 1 new gives 101, and the last one is dropped.
            await JsonFileStore.WriteAsync(FilePath, items.Take(MaxNotifications).ToList(), cancellationToken);
            return true;
        }, cancellationToken);
        if (changed)
        {
            // Changed is raised after the locked section returns, and only when the file was
            // written.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
