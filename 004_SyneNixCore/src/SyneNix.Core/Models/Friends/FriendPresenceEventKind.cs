/*
 * Two enums: presence event kinds, with Unknown as the zero default, and a friend's status, with
 * Offline as the zero default.
 */
namespace SyneNix.Core.Models.Friends;

public enum FriendPresenceEventKind
{
    Unknown,
    Snapshot,
    FriendOnline,
    FriendOffline,
    FriendPlaying,
    GroupInvite,
    ServerInvite,
    BuildShared,
}

public enum FriendStatus
{
    Offline,
    Online,
    Playing,
    DoNotDisturb,
}
