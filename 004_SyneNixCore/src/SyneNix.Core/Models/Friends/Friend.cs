/*
 * Immutable record describing one friend's identity, status, current server and last-seen time.
 */
namespace SyneNix.Core.Models.Friends;

public sealed record Friend(
    Guid Id,
    string DisplayName,
    FriendStatus Status,
    string? CurrentServer,
    DateTimeOffset LastSeen);
