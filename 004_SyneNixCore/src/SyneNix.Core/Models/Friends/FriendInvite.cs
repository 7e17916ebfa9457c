/*
 * Immutable record of a friend invite with its id, the sender's display name and its creation
 * time.
 */
namespace SyneNix.Core.Models.Friends;

public sealed record FriendInvite(Guid Id, string FromDisplayName, DateTimeOffset CreatedAt);
