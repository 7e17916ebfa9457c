using SyneNix.Core.Models.Social;

namespace SyneNix.Core.Services.Social;

/// <summary>Over <c>ISocialClient</c> - group-keyed
/// chats and shared builds (groups of one).</summary>
public interface ISocialService
{
    // friends + statuses
    Task<IReadOnlyList<SocialFriend>> GetFriendsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Requests are accepted by the sender's player id; no request id is passed.
    /// </summary>
    Task<IReadOnlyList<SocialFriendRequest>> GetRequestsAsync(CancellationToken cancellationToken);
    Task<string> SendRequestAsync(string nickname, CancellationToken cancellationToken);
    Task AcceptRequestAsync(Guid playerId, CancellationToken cancellationToken);

    /// <summary>
    /// Remove a ratified friendship (<c>DELETE /v1/social/friends/{playerId}</c>).
    /// Idempotent: removing an absent friend still leads to
    /// a not-a-friend end state.
    /// </summary>
    Task RemoveAsync(Guid playerId, CancellationToken cancellationToken);
    Task<IReadOnlyList<SocialUnreadChat>> GetUnreadChatsAsync(CancellationToken cancellationToken);

    // chats (1:1 crypto state = the pair group)
    /// <summary>Older page for the Load-earlier button; <paramref name="before"/>
    /// is the oldest timestamp already on screen (keyset, no skip seam).
    /// Null before = the newest page.</summary>
    Task<IReadOnlyList<SocialChatMessage>> GetMessagesAsync(Guid friendPlayerId, DateTimeOffset? before, CancellationToken cancellationToken);
    /// <summary>
    /// A chat is addressed by the friend's player id, the same key reading, marking and paging use.
    /// </summary>
    Task<SocialChatMessage> SendMessageAsync(Guid friendPlayerId, string body, CancellationToken cancellationToken);
    Task MarkChatReadAsync(Guid friendPlayerId, CancellationToken cancellationToken);

    // shared builds - profile zip, encrypted to the group
    Task<SharedBuildInfo> ShareBuildAsync(ShareBuildRequest request, CancellationToken cancellationToken);
    Task<IReadOnlyList<SharedBuildInfo>> GetIncomingBuildsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<SharedBuildInfo>> GetMyBuildsAsync(CancellationToken cancellationToken);
    Task<SharedBuildInfo> OpenBuildByCodeAsync(string code, CancellationToken cancellationToken);
    /// <summary>Server-side delete of the build (ownership checked server-side).</summary>
    Task DeleteBuildAsync(Guid buildId, CancellationToken cancellationToken);

    /// <summary>Account-security surface over the sessions API
    /// (login sessions + active account tokens; "end all other sessions" =
    /// revoke every token except this device's).</summary>
    Task<IReadOnlyList<AccountSession>> GetSessionsAsync(CancellationToken cancellationToken);
    Task RevokeSessionAsync(Guid sessionId, CancellationToken cancellationToken);
    Task RevokeOtherSessionsAsync(CancellationToken cancellationToken);
}
