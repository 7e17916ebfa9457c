/*
 * One friend's presence: id, display name, status, and an optional server address and name, where
 * the name defaults to null.
 */
namespace SyneNix.Core.Models.Friends;

public sealed record FriendPresenceEntry(
    Guid FriendId,
    string DisplayName,
    FriendStatus Status,
    string? ServerAddress,
    string? ServerName = null);
