/*
 * Holds launcher notifications: list them, publish one, mark all read, or clear them. Subscribers
 * learn of updates through Changed.
 */
using SyneNix.Core.Models.Notifications;

namespace SyneNix.Core.Services.Notifications;

public interface INotificationService
{
    /// <summary>
    /// Changed is a plain EventHandler carrying no data, so handlers must call GetAllAsync to see
    /// what changed.
    /// </summary>
    event EventHandler? Changed;

    Task<IReadOnlyList<LauncherNotification>> GetAllAsync(CancellationToken cancellationToken);

    Task<bool> PublishAsync(LauncherNotification notification, CancellationToken cancellationToken);

    Task MarkAllReadAsync(CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}
