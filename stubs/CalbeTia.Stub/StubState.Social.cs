// Stand-in for the CalbeTia back end's social service (see Program.cs): friendships, friend groups, chats and shared builds.
namespace CalbeTia.Stub;

public sealed partial class StubState
{
    public List<Friendship> Friendships { get; } = [];

    public List<FriendGroupState> FriendGroups { get; } = [];

    /// <summary>Every chat message, oldest first.</summary>
    public List<ChatMessage> ChatMessages { get; } = [];

    public List<SharedBuild> SharedBuilds { get; } = [];

    public Friendship? FindFriendship(Guid playerId, Guid otherId) =>
        Friendships.FirstOrDefault(friendship => friendship.Involves(playerId) && friendship.Other(playerId) == otherId);

    public bool AreFriends(Guid playerId, Guid otherId) => FindFriendship(playerId, otherId) is { Status: Friendship.Accepted };
}

public sealed class Friendship(Guid requesterId, Guid addresseeId)
{
    public const string Pending = "pending";
    public const string Accepted = "accepted";

    public Guid Id { get; } = Guid.NewGuid();
    public Guid RequesterId { get; } = requesterId;
    public Guid AddresseeId { get; } = addresseeId;
    public string Status { get; private set; } = Pending;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; private set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? AcceptedAt { get; private set; }

    public bool Involves(Guid playerId) => RequesterId == playerId || AddresseeId == playerId;

    public Guid Other(Guid playerId) => playerId == RequesterId ? AddresseeId : RequesterId;

    public void Accept()
    {
        Status = Accepted;
        UpdatedAt = DateTimeOffset.UtcNow;
        AcceptedAt ??= UpdatedAt;
    }
}

public sealed class FriendGroupState(Guid ownerId, string name, int sortOrder, string settingsJson)
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid OwnerId { get; } = ownerId;
    public string Name { get; } = name;
    public int SortOrder { get; } = sortOrder;
    public string SettingsJson { get; } = settingsJson;
    public List<Guid> MemberPlayerIds { get; } = [];
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ChatMessage(Guid senderId, Guid recipientId, string body)
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid SenderPlayerId { get; } = senderId;
    public Guid RecipientPlayerId { get; } = recipientId;
    public string Body { get; } = body;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ReadAt { get; set; }

    public bool Between(Guid playerId, Guid otherId) =>
        (SenderPlayerId == playerId && RecipientPlayerId == otherId) || (SenderPlayerId == otherId && RecipientPlayerId == playerId);
}

public sealed class SharedBuild
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required string MinecraftVersion { get; init; }
    public required string Loader { get; init; }
    public required string LoaderVersion { get; init; }
    public required string ManifestJson { get; init; }
    public required Guid OwnerPlayerId { get; init; }
    public required List<Guid> RecipientPlayerIds { get; init; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.UtcNow.AddDays(30);

    /// <summary>When each recipient first opened the build.</summary>
    public Dictionary<Guid, DateTimeOffset> SeenAt { get; } = [];

    public string DisplayCode => Code[..5] + "-" + Code[5..];
}
