/*
 * Immutable presence notification tagged by Kind, with nullable friend, group, server, build and
 * message fields. Snapshot can carry a list of presence entries, and both Snapshot and ServerName
 * default to null when omitted.
 */
namespace SyneNix.Core.Models.Friends;

public sealed record FriendPresenceEvent(
    FriendPresenceEventKind Kind,
    Guid? FriendId,
    Guid? GroupId,
    string? DisplayName,
    string? ServerAddress,
    string? BuildId,
    string? Message,
    DateTimeOffset ReceivedAtUtc,
    IReadOnlyList<FriendPresenceEntry>? Snapshot = null,
    string? ServerName = null);
