/*
 * Invite outcome for a group: its code, an optional link and UTC expiry.
 */
namespace SyneNix.Core.Models.Friends;

public sealed record FriendGroupInviteResult(
    Guid GroupId,
    string InviteCode,
    string? InviteUrl,
    DateTimeOffset ExpiresAtUtc);
