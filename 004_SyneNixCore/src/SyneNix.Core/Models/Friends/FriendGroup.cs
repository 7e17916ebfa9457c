/*
 * Immutable record pairing a group's identity and name with its friends.
 */
namespace SyneNix.Core.Models.Friends;

public sealed record FriendGroup(
    Guid Id,
    string Name,
    IReadOnlyList<Friend> Friends);
