namespace SyneNix.Core.Services.Servers;

/// <summary>
/// Client for PrileDorObs.WorldSessions: publishes a server under the
/// signed-in account, schedules invites for the chosen friends and tells
/// them via their pull inboxes, and lets invited friends list the sessions
/// shared with them.
/// </summary>
public interface IWorldSessionsClient
{
    /// <summary>Publish + invite (+ bulk notify). Returns the Minecraft session key.</summary>
    Task<string> PublishAsync(
        string serverName,
        string address,
        string minecraftVersion,
        IReadOnlyList<Guid> friendIds,
        TimeSpan lifetime,
        CancellationToken cancellationToken);

    /// <summary>Revoke the session by its Minecraft session key (e.g. host's server stopped).</summary>
    Task RevokeAsync(string sessionKey, CancellationToken cancellationToken);

    /// <summary>What my friends shared with me (live sessions where I'm invited).</summary>
    Task<IReadOnlyList<FriendServerInvite>> GetInvitedAsync(CancellationToken cancellationToken);
}
