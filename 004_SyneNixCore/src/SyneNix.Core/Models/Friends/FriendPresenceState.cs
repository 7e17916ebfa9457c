/*
 * Immutable presence status with optional current server and instance, stamped with a UTC update
 * time.
 */
namespace SyneNix.Core.Models.Friends;

public sealed record FriendPresenceState(
    FriendStatus Status,
    string? CurrentServer,
    string? CurrentInstanceId,
    DateTimeOffset UpdatedAtUtc);
