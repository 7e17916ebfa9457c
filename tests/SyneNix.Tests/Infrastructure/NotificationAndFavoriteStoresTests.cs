/*
 * Checks that the notification and favorite-server stores persist to files under AppPaths, by
 * reading them back through brand-new instances. A second publish with an existing DedupKey
 * returns false but replaces the stored notification's title. Every change, including that
 * duplicate, mark-all-read and clear, raises Changed once. Favorites set by one store are listed
 * by another and can be removed again.
 */
using SyneNix.Core.Models.Notifications;
using SyneNix.Infrastructure.Persistence.Servers;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Notifications;

namespace SyneNix.Tests.Infrastructure;

public sealed class NotificationAndFavoriteStoresTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task NotificationsAreDedupedMarkedReadClearedAndOutliveTheService()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        JsonNotificationService notifications = new(paths);
        var changes = 0;
        // Counts Changed events across all calls that follow.
        notifications.Changed += (_, _) => changes++;

        Assert.True(await notifications.PublishAsync(Notification("Вход не сохраняется", "auth:not-saved"), None));
        Assert.True(await notifications.PublishAsync(Notification("Установлена Java 21", null), None));
        // Publishing a duplicate returns false, yet the reloaded list shows this new title in
        // place of the first one.
        Assert.False(await notifications.PublishAsync(Notification("Вход всё ещё не сохраняется", "auth:not-saved"), None));
        await notifications.MarkAllReadAsync(None);
        // Four events: two new notifications, the deduplicated replacement and mark-all-read.
        Assert.Equal(4, changes);

        // A new service over the same paths sees the saved list, so the data survives the first
        // service.
        IReadOnlyList<LauncherNotification> reloaded = await new JsonNotificationService(paths).GetAllAsync(None);
        Assert.Equal(["Вход всё ещё не сохраняется", "Установлена Java 21"], reloaded.Select(x => x.Title));
        Assert.All(reloaded, x => Assert.True(x.IsRead));

        await notifications.ClearAsync(None);
        // Clearing raises one more event, 4 + 1 = 5, and a fresh service then finds nothing.
        Assert.Equal(5, changes);
        Assert.Empty(await new JsonNotificationService(paths).GetAllAsync(None));
    }

    [Fact]
    public async Task AFavoriteServerIsListedByANewStoreAndRemovedAgain()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        await new JsonFavoriteServerStore(paths).SetFavoriteAsync("ft-survival", true, None);

        JsonFavoriteServerStore store = new(paths);
        Assert.Equal(["ft-survival"], await store.GetFavoriteServerIdsAsync(None));

        await store.SetFavoriteAsync("ft-survival", false, None);
        Assert.Empty(await new JsonFavoriteServerStore(paths).GetFavoriteServerIdsAsync(None));
    }

    /// <summary>
    /// Each call gets a new Guid and the current time, so two notifications are matched only by
    /// DedupKey.
    /// </summary>
    private static LauncherNotification Notification(string title, string? dedupKey)
        => new(Guid.NewGuid(), LauncherNotificationKind.Info, title, "…", DateTimeOffset.UtcNow, DedupKey: dedupKey);
}
