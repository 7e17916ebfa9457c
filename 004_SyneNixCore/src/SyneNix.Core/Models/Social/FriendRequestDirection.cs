/*
 * Direction of a friend request; Incoming is the default (zero) value.
 */
namespace SyneNix.Core.Models.Social;

public enum FriendRequestDirection
{
    Incoming,
    Outgoing,
}
