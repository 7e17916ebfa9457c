/*
 * Immutable notification record whose read flag defaults to false, with the dedup key, action
 * fields and account id defaulting to null.
 */
namespace SyneNix.Core.Models.Notifications;

public sealed record LauncherNotification(
    Guid Id,
    LauncherNotificationKind Kind,
    string Title,
    string Message,
    DateTimeOffset CreatedAtUtc,
    bool IsRead = false,
    string? DedupKey = null,
    string? ActionRoute = null,
    string? ActionText = null,
    Guid? AccountId = null
);
