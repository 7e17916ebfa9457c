using SyneNix.Core.Models.Friends;

namespace SyneNix.Core.Services.Friends;

/// <summary>
/// Друзья, группы и приглашения на совместные серверы (Ankai). Все вызовы — к
/// <c>PrileDorObs.API</c> (<c>/api/friends/*</c>) с ключом вошедшего пользователя; это
/// отношения на уровне учётки, в локальной модели социального follow не пересекаются. Порт
/// «старого» клиента <c>ApiService</c> на ядро.
/// </summary>
public interface IFriendsService
{
    /// <summary>
    /// Groups are read as a read-only list; creating one is a separate administrator-only call.
    /// </summary>
    Task<IReadOnlyList<FriendGroup>> GetGroupsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Pending invites for the signed-in account; accepting one takes the requester's player id,
    /// not an invite id.
    /// </summary>
    Task<IReadOnlyList<FriendInvite>> GetInvitesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// One string carries either a display name or an email, so callers pass whichever the user
    /// typed.
    /// </summary>
    Task SendInviteAsync(string displayNameOrEmail, CancellationToken cancellationToken);
    /// <summary>
    /// The invite is identified by the player who sent it; this call has no separate invite id.
    /// </summary>
    Task AcceptInviteAsync(Guid requesterPlayerId, CancellationToken cancellationToken);

    /// <summary>
    /// Создать серверную группу. Порт <c>CreateFriendGroupAsync</c>: только администратор —
    /// клиентская проверка (UX) + серверный гейт (авторитет).
    /// </summary>
    Task CreateGroupAsync(string name, CancellationToken cancellationToken);

    /// <summary>Порт <c>InviteFriendToGroupAsync</c>: только администратор; приглашает друга в группу по id.</summary>
    Task InviteFriendToGroupAsync(Guid friendId, Guid groupId, CancellationToken cancellationToken);

    /// <summary>
    /// Порт <c>CreateGroupInviteCodeAsync</c>: код приглашения в свою группу. Любой участник,
    /// не только администратор.
    /// </summary>
    Task<FriendGroupInviteResult> CreateGroupInviteCodeAsync(Guid groupId, TimeSpan lifetime, CancellationToken cancellationToken);

    /// <summary>
    /// Порт <c>ShareBuildWithGroupAsync</c>: упаковать сохранку клиента и сразу отправить её
    /// группе или друзьям по id (тот же contextId/шифротексты, что <c>ISocialService.ShareBuildAsync</c>
    /// — друзья прочитают через общие читатели).
    /// </summary>
    Task ShareBuildWithGroupAsync(ShareBuildWithGroupRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Порт <c>InviteGroupToServerAsync</c>: пригласить участников группы на сервер (Ankai,
    /// не socialsvc).
    /// </summary>
    Task InviteGroupToServerAsync(Guid groupId, string serverAddress, string message, CancellationToken cancellationToken);
}
