/*
 * Maps the current player's friend and friend-group operations onto authenticated JSON calls to a
 * remote HTTP API. Every network call goes through SendAsync, which checks for an access token,
 * reloads settings for the base URL, prefixes the path with the player's "me" route and attaches a
 * bearer header. GetGroupsAsync makes two sequential requests, for groups and then for accepted
 * friends, and joins them by player id. CreateGroupInviteCodeAsync, ShareBuildWithGroupAsync and
 * InviteGroupToServerAsync throw NotSupportedException without sending anything.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Friends;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Friends;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaFriends;

public sealed class HttpFriendsService : IFriendsService
{
    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;
    private readonly IAccessTokenProvider accessTokenProvider;
    /// <summary>
    /// Each relative path is appended after this prefix, so "friends?status=accepted" becomes
    /// "api/v1/player/me/friends?status=accepted" before it is passed to ApiEndpoint.Build with the
    /// configured base URL.
    /// </summary>
    private const string MePrefix = "api/v1/player/me";

    public HttpFriendsService(
        HttpClient httpClient,
        ISettingsService settingsService,
        IAccessTokenProvider accessTokenProvider)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
        this.accessTokenProvider = accessTokenProvider;
    }

    public async Task<IReadOnlyList<FriendGroup>> GetGroupsAsync(CancellationToken cancellationToken)
    {
        // A null result, such as an empty body, becomes an empty list, so the LINQ below never
        // sees null.
        IReadOnlyList<FriendGroupResponse> groups = await SendAsync<IReadOnlyList<FriendGroupResponse>>(
            HttpMethod.Get,
            "friend-groups",
            null,
            cancellationToken)
            ?? [];
        IReadOnlyList<FriendResponse> friends = await SendAsync<IReadOnlyList<FriendResponse>>(
            HttpMethod.Get,
            "friends?status=accepted",
            null,
            cancellationToken)
            ?? [];
        // ToDictionary throws ArgumentException if two accepted entries share the same
        // FriendPlayerId.
        Dictionary<Guid, FriendResponse> friendsById = friends.ToDictionary(friend => friend.FriendPlayerId);

        // Groups come out in ascending SortOrder. A member id with no accepted friend entry still
        // gets a Friend, using the id as its name, Offline status and the group's UpdatedAt
        // instead of a friend timestamp.
        return groups
            .OrderBy(group => group.SortOrder)
            .Select(group => new FriendGroup(
                group.Id,
                group.Name,
                group.MemberPlayerIds
                    .Select(id => friendsById.TryGetValue(id, out FriendResponse? friend)
                        ? ToFriend(friend)
                        : new Friend(id, id.ToString("D"), FriendStatus.Offline, null, group.UpdatedAt))
                    .ToArray()))
            .ToArray();
    }

    public async Task<IReadOnlyList<FriendInvite>> GetInvitesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<FriendResponse> friends = await SendAsync<IReadOnlyList<FriendResponse>>(
            HttpMethod.Get,
            "friends?status=pending",
            null,
            cancellationToken)
            ?? [];
        // The pending list can hold requests in both directions. Keeping only entries whose
        // initiator is the other player leaves the incoming ones; a request the current player
        // sent has InitiatedByPlayerId different from FriendPlayerId and is dropped.
        return friends
            .Where(friend => friend.InitiatedByPlayerId == friend.FriendPlayerId)
            .Select(friend => new FriendInvite(friend.FriendPlayerId, DisplayNameOf(friend), friend.CreatedAt))
            .ToArray();
    }

    public async Task SendInviteAsync(string displayNameOrEmail, CancellationToken cancellationToken)
    {
        // Only a GUID is accepted, and surrounding whitespace is trimmed first. Null input fails
        // TryParse and throws the same NotSupportedException.
        if (!Guid.TryParse(displayNameOrEmail?.Trim(), out Guid playerId))
        {
            throw new NotSupportedException(Loc.T("FT API принимает заявку в друзья только по идентификатору игрока; поиск по имени или email не поддерживается."));
        }

        // The body is non-null, so SendAsync attaches JSON content. The deserialized response is
        // discarded.
        await SendAsync<FriendResponse>(
            HttpMethod.Post,
            $"friends/{playerId:D}/request",
            new JsonPayload<string>("{}"),
            cancellationToken);
    }

    public Task AcceptInviteAsync(Guid requesterPlayerId, CancellationToken cancellationToken)
    {
        // Passing object as T makes SendAsync return without reading the response body.
        return SendAsync<object>(
            HttpMethod.Post,
            $"friends/{requesterPlayerId:D}/accept",
            null,
            cancellationToken);
    }

    public Task CreateGroupAsync(string name, CancellationToken cancellationToken)
    {
        return SendAsync<FriendGroupResponse>(
            HttpMethod.Post,
            "friend-groups",
            new FriendGroupRequest<string, int, string>(name, 0, "{}"),
            cancellationToken);
    }

    public Task InviteFriendToGroupAsync(Guid friendId, Guid groupId, CancellationToken cancellationToken)
    {
        return SendAsync<object>(
            HttpMethod.Post,
            $"friend-groups/{groupId:D}/members/{friendId:D}",
            null,
            cancellationToken);
    }

    public Task<FriendGroupInviteResult> CreateGroupInviteCodeAsync(
        Guid groupId,
        TimeSpan lifetime,
        CancellationToken cancellationToken)
    {
        // The method is not async, so the exception is thrown directly to the caller instead of
        // through a returned task.
        throw new NotSupportedException(Loc.T("Коды приглашения в группу не поддерживаются FT API."));
    }

    public Task ShareBuildWithGroupAsync(
        ShareBuildWithGroupRequest request,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException(Loc.T("Отправка сборки группе не поддерживается FT API."));
    }

    public Task InviteGroupToServerAsync(
        Guid groupId,
        string serverAddress,
        string message,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException(Loc.T("Приглашение группы на сервер не поддерживается FT API."));
    }

    private async Task<T?> SendAsync<T>(
        HttpMethod method,
        string relativePath,
        object? body,
        CancellationToken cancellationToken)
    {
        // The token is checked before settings are loaded or a request is built, so nothing is
        // sent without a login.
        string? accessToken = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException(Loc.T("Для работы с друзьями требуется вход в FT аккаунт."));
        }

        // Settings are reloaded on every call, so a changed base URL applies from the next
        // request.
        SyneNix.Core.Models.Settings.LauncherSettings settings = await settingsService.LoadAsync(cancellationToken);
        using var request = new HttpRequestMessage(method, ApiEndpoint.Build(settings.FtApiBaseUrl, $"{MePrefix}/{relativePath}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }

        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException before any body is read.
        response.EnsureSuccessStatusCode();
        // An explicit length of 0 returns default. When the length header is absent, ContentLength
        // is null and the body is still parsed.
        if (typeof(T) == typeof(object) || response.Content.Headers.ContentLength == 0)
        {
            return default;
        }

        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    private static Friend ToFriend(FriendResponse friend)
    {
        // The response carries no presence data, so status is always Offline and the fourth
        // argument is null.
        return new Friend(
            friend.FriendPlayerId,
            DisplayNameOf(friend),
            FriendStatus.Offline,
            null,
            friend.UpdatedAt);
    }

    /// <summary>
    /// A null, empty or whitespace name falls back to the id in "D" format: 32 hex digits in
    /// hyphen-separated groups of 8-4-4-4-12.
    /// </summary>
    private static string DisplayNameOf(FriendResponse friend) =>
        string.IsNullOrWhiteSpace(friend.DisplayName)
            ? friend.FriendPlayerId.ToString("D")
            : friend.DisplayName;

    /// <summary>
    /// JSON shape of a friend entry. Only FriendPlayerId, InitiatedByPlayerId, DisplayName,
    /// CreatedAt and UpdatedAt are read in this class.
    /// </summary>
    private sealed record FriendResponse(
        Guid FriendshipId,
        Guid FriendPlayerId,
        Guid InitiatedByPlayerId,
        string DisplayName,
        string Status,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt,
        DateTimeOffset? AcceptedAt);

    /// <summary>
    /// JSON shape of a friend group. MemberPlayerIds drives the join in GetGroupsAsync.
    /// </summary>
    private sealed record FriendGroupResponse(
        Guid Id,
        string Name,
        int SortOrder,
        IReadOnlyList<Guid> MemberPlayerIds,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt);
}
