/*
 * Serves the friends feature from canned data. Group lists come from the injected API client,
 * while the invite list is one fabricated entry and each mutating call completes at once without
 * effect. Only invite-code creation computes anything: it derives the code from the group id and
 * the current clock minute.
 */
using SyneNix.Core.Models.Friends;
using SyneNix.Core.Services.Friends;
using System.Net.Http;

namespace SyneNix.Infrastructure.Testing.Mock;

public sealed class MockFriendsService : IFriendsService
{
    private Services.External.CalbeTiaApi.IFtApiClient _apiClient;
    public MockFriendsService(Infrastructure.Services.External.CalbeTiaApi.IFtApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// Hands the token straight to the client, so the groups are whatever that client returns.
    /// </summary>
    public async Task<IReadOnlyList<FriendGroup>> GetGroupsAsync(CancellationToken cancellationToken) => await _apiClient.GetFriendGroupsAsync(cancellationToken);

    /// <summary>
    /// A new invite is built on each call, so its id changes every time while the name and the
    /// two-hours-ago timestamp stay fixed.
    /// </summary>
    public async Task<IReadOnlyList<FriendInvite>> GetInvitesAsync(CancellationToken cancellationToken) => new[] { new FriendInvite(Guid.NewGuid(), "NewBuilder", DateTimeOffset.UtcNow.AddHours(-2)) };

    public Task SendInviteAsync(string displayNameOrEmail, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task AcceptInviteAsync(Guid requesterPlayerId, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task CreateGroupAsync(string name, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task InviteFriendToGroupAsync(Guid friendId, Guid groupId, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task<FriendGroupInviteResult> CreateGroupInviteCodeAsync(Guid groupId, TimeSpan lifetime, CancellationToken cancellationToken)
    {
        // HashCode.Combine is seeded per process, so one group asked for twice within the same
        // clock minute of one run gets the same hex code, while a new minute or a restart yields
        // another.
        var code = Math.Abs(HashCode.Combine(groupId, DateTimeOffset.UtcNow.Minute)).ToString("x");
        return Task.FromResult(new FriendGroupInviteResult(groupId, code, $"calbetia://join/{code}", DateTimeOffset.UtcNow.Add(lifetime)));
    }

    public Task ShareBuildWithGroupAsync(ShareBuildWithGroupRequest request, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task InviteGroupToServerAsync(Guid groupId, string serverAddress, string message, CancellationToken cancellationToken) => Task.CompletedTask;
}
