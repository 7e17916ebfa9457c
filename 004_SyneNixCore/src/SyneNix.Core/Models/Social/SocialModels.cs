namespace SyneNix.Core.Models.Social;

/// <summary>
/// Record equality compares Files and RecipientPlayerIds by reference, so two infos with equal list
/// contents are equal only when they share the same list instances.
/// </summary>
public sealed record SharedBuildInfo(
    Guid Id,
    string Code,
    string DisplayCode,
    string Name,
    string MinecraftVersion,
    string Loader,
    string LoaderVersion,
    IReadOnlyList<SharedBuildFile> Files,
    Guid OwnerPlayerId,
    string OwnerDisplayName,
    IReadOnlyList<Guid> RecipientPlayerIds,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    bool IsNew);

public sealed record ShareBuildRequest(
    string Name,
    string MinecraftVersion,
    string Loader,
    string LoaderVersion,
    IReadOnlyList<SharedBuildFile> Files,
    IReadOnlyList<Guid> RecipientPlayerIds);

/// <summary>One file of a shared build: its place in the profile, the sender's hash and size,
/// and the catalogue it came from; the receiver finds the file there and checks the hash.</summary>
public sealed record SharedBuildFile(string Path, string Sha512, long Size, string Source);

public sealed record SocialFriendRequest(Guid PlayerId, string DisplayName, FriendRequestDirection Direction, DateTimeOffset CreatedAt);

public sealed record SocialChatMessage(
    Guid Id,
    Guid SenderPlayerId,
    Guid RecipientPlayerId,
    string Body,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ReadAt);

public sealed record SocialUnreadChat(Guid FriendPlayerId, string FriendDisplayName, int UnreadCount, SocialChatMessage LatestMessage);

public sealed record AccountSession(
    Guid Id,
    string DeviceName,
    string ClientType,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastUsedAt,
    DateTimeOffset ExpiresAt,
    bool IsCurrent);

/// <summary>
/// Carries a Code beside the message. The constructor is the only place that sets it, so a caught
/// exception's Code cannot change afterwards.
/// </summary>
public sealed class SocialException : Exception
{
    public SocialException(string code, string message)
        : base(message)
        => Code = code;

    public string Code { get; }
}
