/*
 * Notification kinds in the launcher; an unset value reads as Info.
 */
namespace SyneNix.Core.Models.Notifications;

public enum LauncherNotificationKind
{
    Info,
    Success,
    Warning,
    Error,
    FriendRequest,
    ChatMessage,
    SharedBuild,
    ServerInvite,
}
