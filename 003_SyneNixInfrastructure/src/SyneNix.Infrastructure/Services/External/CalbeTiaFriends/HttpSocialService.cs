/*
 * Wraps the player-scoped part of the FT HTTP API (friends, chats, shared builds and account
 * sessions) behind ISocialService. Every public method funnels through SendAsync, which gets an
 * access token, loads the base URL from settings, sends JSON with a bearer header and turns
 * failures into SocialException with a localized message. Response rows are private records that
 * are mapped into core models, with display-name fallbacks and sorting. No state is kept between
 * calls apart from the injected services, so calls can be made in any order.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Social;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Social;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaFriends;

public sealed class HttpSocialService : ISocialService
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching, so the private
    /// response records bind to the API's camelCase JSON. The same options are used for request
    /// bodies and for the build manifest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;
    private readonly IAccessTokenProvider accessTokenProvider;
    /// <summary>
    /// Every relative path is appended to this prefix, so all calls act on behalf of the signed-in
    /// player rather than an explicit player id.
    /// </summary>
    private const string MePrefix = "api/v1/player/me";

    public HttpSocialService(HttpClient httpClient, ISettingsService settingsService, IAccessTokenProvider accessTokenProvider)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
        this.accessTokenProvider = accessTokenProvider;
    }

    public async Task<IReadOnlyList<SocialFriend>> GetFriendsAsync(CancellationToken cancellationToken)
    {
        // A null body becomes an empty list. The friendship time is AcceptedAt when present,
        // otherwise CreatedAt, and the list is ordered by display name ignoring case under the
        // current culture.
        var rows = await SendAsync<List<FriendResponse>>(HttpMethod.Get, "friends?status=accepted", null, cancellationToken)
                   ?? [];
        return rows
            .Select(friend => new SocialFriend(friend.FriendPlayerId, NameOf(friend.DisplayName, friend.FriendPlayerId), friend.AcceptedAt ?? friend.CreatedAt))
            .OrderBy(friend => friend.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    public async Task<IReadOnlyList<SocialFriendRequest>> GetRequestsAsync(CancellationToken cancellationToken)
    {
        var rows = await SendAsync<List<FriendResponse>>(HttpMethod.Get, "friends?status=pending", null, cancellationToken)
                   ?? [];
        return rows
            .Select(friend => new SocialFriendRequest(
                friend.FriendPlayerId,
                NameOf(friend.DisplayName, friend.FriendPlayerId),
                friend.InitiatedByPlayerId == friend.FriendPlayerId ? FriendRequestDirection.Incoming : FriendRequestDirection.Outgoing,
                friend.CreatedAt))
            .OrderByDescending(request => request.CreatedAt)
            .ToArray();
    }

    public async Task<string> SendRequestAsync(string nickname, CancellationToken cancellationToken)
    {
        // Validation happens before any network call. For example, "  ab " trims to "ab", whose
        // length of 2 throws invalid_nickname.
        var name = nickname?.Trim() ?? string.Empty;
        if (name.Length is < 3 or > 32)
            throw new SocialException("invalid_nickname", Loc.T("Введите ник игрока (от 3 до 32 символов)."));

        // The nickname is resolved to a player id first, because the request endpoint takes an id.
        // A null lookup body becomes player_not_found; an error status is already thrown inside
        // SendAsync.
        var player = await SendAsync<LookupResponse>(
                HttpMethod.Get,
                "players/lookup?name=" + Uri.EscapeDataString(name),
                null,
                cancellationToken)
                     ?? throw new SocialException("player_not_found", Loc.T("Игрок с таким ником не найден."));

        // The response body is deserialized but not used; only the looked-up display name is
        // returned to the caller.
        await SendAsync<FriendResponse>(
            HttpMethod.Post,
            $"friends/{player.PlayerId:D}/request",
            new JsonPayload<string>("{}"),
            cancellationToken);

        return player.DisplayName;
    }

    public Task AcceptRequestAsync(Guid playerId, CancellationToken cancellationToken) =>
        SendAsync<object?>(HttpMethod.Post, $"friends/{playerId:D}/accept", null, cancellationToken);

    public Task RemoveAsync(Guid playerId, CancellationToken cancellationToken) =>
        SendAsync<object?>(HttpMethod.Delete, $"friends/{playerId:D}", null, cancellationToken);

    public async Task<IReadOnlyList<SocialUnreadChat>> GetUnreadChatsAsync(CancellationToken cancellationToken)
    {
        var rows = await SendAsync<List<UnreadResponse>>(HttpMethod.Get, "chats/unread", null, cancellationToken)
                   ?? [];
        return rows
            .Select(item => new SocialUnreadChat(
                item.FriendPlayerId,
                NameOf(item.FriendDisplayName, item.FriendPlayerId),
                item.UnreadCount,
                ToModel(item.LatestMessage)))
            .ToArray();
    }

    public async Task<IReadOnlyList<SocialChatMessage>> GetMessagesAsync(Guid friendPlayerId, DateTimeOffset? before, CancellationToken cancellationToken)
    {
        // The optional paging cursor is the round-trip "O" timestamp in invariant culture,
        // URL-escaped, appended after the fixed limit of 50 messages per page.
        var cursor = before is null ? string.Empty : "&before=" + Uri.EscapeDataString(before.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        var messages = await SendAsync<List<MessageResponse>>(
                           HttpMethod.Get,
                           $"chats/{friendPlayerId:D}/messages?limit=50{cursor}",
                           null,
                           cancellationToken)
                       ?? [];
        return messages.Select(ToModel).ToArray();
    }

    public async Task<SocialChatMessage> SendMessageAsync(Guid friendPlayerId, string body, CancellationToken cancellationToken)
    {
        // The anonymous object serializes as a JSON object with a single body property.
        var message = await SendAsync<MessageResponse>(
            HttpMethod.Post,
            $"chats/{friendPlayerId:D}/messages",
            new { body },
            cancellationToken)
            ?? throw new SocialException("invalid_response", Loc.T("FT API не вернул отправленное сообщение."));
        return ToModel(message);
    }

    public Task MarkChatReadAsync(Guid friendPlayerId, CancellationToken cancellationToken) =>
        SendAsync<object?>(HttpMethod.Post, $"chats/{friendPlayerId:D}/read", null, cancellationToken);

    public async Task<SharedBuildInfo> ShareBuildAsync(ShareBuildRequest request, CancellationToken cancellationToken)
    {
        // The file list is wrapped with the "ft-build/1" format tag and sent as a JSON string
        // field, not a nested object; ToModel parses the same ManifestDocument shape back.
        var manifestJson = JsonSerializer.Serialize(new ManifestDocument("ft-build/1", request.Files.ToArray()), Json);
        var response = await SendAsync<BuildResponse>(
            HttpMethod.Post,
            "shared-builds",
            new
            {
                name = request.Name,
                minecraftVersion = request.MinecraftVersion,
                loader = request.Loader,
                loaderVersion = request.LoaderVersion,
                manifestJson,
                recipientPlayerIds = request.RecipientPlayerIds
            },
            cancellationToken);
        // A missing body after a successful status is treated as an invalid response rather than
        // returned as null.
        return response == null
            ? throw new SocialException("invalid_response", Loc.T("FT API не вернул созданную сборку."))
            : ToModel(response);
    }

    public async Task<IReadOnlyList<SharedBuildInfo>> GetIncomingBuildsAsync(CancellationToken cancellationToken)
    {
        var rows = await SendAsync<List<BuildResponse>>(HttpMethod.Get, "shared-builds/incoming", null, cancellationToken) ?? [];
        return rows.Select(ToModel).ToArray();
    }

    public async Task<IReadOnlyList<SharedBuildInfo>> GetMyBuildsAsync(CancellationToken cancellationToken)
    {
        var rows = await SendAsync<List<BuildResponse>>(HttpMethod.Get, "shared-builds/mine", null, cancellationToken) ?? [];
        return rows.Select(ToModel).ToArray();
    }

    public async Task<SharedBuildInfo?> OpenBuildByCodeAsync(string code, CancellationToken cancellationToken)
    {
        // Every character that is not a letter or digit is dropped, so "ABCDE-23456" becomes
        // "ABCDE23456" with length 10. char.IsLetterOrDigit also keeps non-Latin letters.
        var normalized = new string((code ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        if (normalized.Length != 10)
            throw new SocialException("invalid_code", Loc.T("Код сборки — 10 букв и цифр, например ABCDE-23456."));
        try
        {
            var response = await SendAsync<BuildResponse>(
                HttpMethod.Get,
                "shared-builds/by-code/" + Uri.EscapeDataString(normalized),
                null,
                cancellationToken);
            return response == null ? null : ToModel(response);
        }
        catch (SocialException exception) when (exception.Code == "shared_build_not_found")
        {
            return null;
        }
    }

    public Task DeleteBuildAsync(Guid buildId, CancellationToken cancellationToken) =>
        SendAsync<object?>(HttpMethod.Delete, $"shared-builds/{buildId:D}", null, cancellationToken);

    public async Task<IReadOnlyList<AccountSession>> GetSessionsAsync(CancellationToken cancellationToken)
    {
        var rows = await SendAsync<List<SessionResponse>>(
                       HttpMethod.Get,
                       "security/sessions",
                       null,
                       cancellationToken)
                   ?? [];
        // Inactive sessions are dropped. The current session is listed first, then the rest by
        // most recent use, falling back to creation time for sessions never used.
        return rows
            .Where(session => session.Active)
            .Select(session => new AccountSession(
                session.Id,
                string.IsNullOrWhiteSpace(session.DeviceName) ? Loc.T("Неизвестное устройство") : session.DeviceName,
                ClientName(session.ClientType),
                session.CreatedAt,
                session.LastUsedAt,
                session.ExpiresAt,
                session.Current))
            .OrderByDescending(session => session.IsCurrent)
            .ThenByDescending(session => session.LastUsedAt ?? session.CreatedAt)
            .ToArray();
    }

    public Task RevokeSessionAsync(Guid sessionId, CancellationToken cancellationToken) =>
        SendAsync<object?>(HttpMethod.Delete, $"security/sessions/{sessionId:D}", null, cancellationToken);

    public Task RevokeOtherSessionsAsync(CancellationToken cancellationToken) =>
        SendAsync<object?>(HttpMethod.Post, "security/sessions/revoke-others", null, cancellationToken);

    /// <summary>
    /// The API error code is tried first. Only unknown codes fall back to the HTTP status; for
    /// example, "http_429" with TooManyRequests gets the rate message, and "foo" with status 400
    /// gets the generic text showing "foo" and 400.
    /// </summary>
    public static string Describe(string code, HttpStatusCode status) => code switch
    {
        "player_not_found" or "friend_player_not_found" =>
            Loc.T("Игрок с таким ником не найден."),
        "not_friends" => Loc.T("Это доступно только друзьям."),
        "rate_limited" => Loc.T("Слишком часто. Подождите немного и попробуйте снова."),
        "invalid_content" =>
            Loc.T("Сообщение или сборка не прошли проверку (пустой текст, слишком длинный или недопустимые файлы)."),
        "invalid_friendship" => Loc.T("Нельзя добавить в друзья самого себя."),
        "shared_build_not_found" => Loc.T("Сборка с таким кодом не найдена или срок её действия истёк."),
        "player_name_ambiguous" => Loc.T("Этот ник у нескольких игроков. Введите логин CalbeTia друга."),
        "friend_limit_reached" => Loc.T("Достигнут предел: не больше 1000 друзей и заявок. Удалите кого-нибудь из списка."),
        "friend_group_limit_reached" => Loc.T("Достигнут предел: не больше 50 групп друзей."),
        "configuration_limit_reached" => Loc.T("Достигнут предел сохранённых настроек. Удалите ненужные и попробуйте снова."),
        "invalid_display_name" => Loc.T("В имени есть недопустимые символы."),
        _ when status == HttpStatusCode.TooManyRequests => Loc.T("Слишком много запросов. Подождите минуту."),
        _ when status == HttpStatusCode.NotFound => Loc.T("Не найдено."),
        _ => Loc.F("FT API отклонил запрос (код {0}, HTTP {1}).", code, (int)status)
    };

    private async Task<T?> SendAsync<T>(HttpMethod method, string relativePath, object? body,
                                        CancellationToken cancellationToken)
    {
        // The token is checked before settings or the network, so a signed-out user gets
        // sign_in_required without any request being made.
        var accessToken = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new SocialException("sign_in_required", Loc.T("Войдите в FT-аккаунт."));

        // Settings are loaded on every call, so a changed FtApiBaseUrl takes effect on the next
        // request.
        var settings = await settingsService.LoadAsync(cancellationToken);
        using var request = new HttpRequestMessage(
            method,
            ApiEndpoint.Build(settings.FtApiBaseUrl, MePrefix + "/" + relativePath, null));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // Content is attached only for a non-null body; the POST calls that pass null send no body
        // at all.
        if (body != null) request.Content = JsonContent.Create(body, options: Json);

        HttpResponseMessage response;
        try
        {
            response = await httpClient.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException)
        {
            // Transport failures such as DNS or a refused connection become a network
            // SocialException.
            throw new SocialException("network", Loc.T("Нет связи с FT. Проверьте подключение."));
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new SocialException("network", Loc.T("Нет связи с FT. Проверьте подключение."));
        }

        // The response is disposed on every path, including when an error is thrown below.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var problem = await FtApiProblem.ReadAsync(response, cancellationToken);
                // When the problem body has no code, one is built from the status, such as
                // "http_404", which Describe then maps by status.
                var code = problem.Code ?? $"http_{(int)response.StatusCode}";
                // When the problem reports a status of 500 or more, its generic message is used
                // instead of the code-specific text.
                throw new SocialException(
                    code,
                    problem.Status >= 500 ? problem.GenericMessage() : Describe(code, response.StatusCode));
            }

            // Returns default without reading the body when the caller asked for object or the
            // server sent 204 No Content; otherwise the JSON is deserialized into T.
            return typeof(T) == typeof(object) || response.StatusCode == HttpStatusCode.NoContent
                ? default
                : await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
        }
    }

    /// <summary>
    /// A blank name falls back to a prefix plus the first 6 of the 32 hex digits of the id in "N"
    /// format, so names stay readable and unique enough to tell apart.
    /// </summary>
    private static string NameOf(string? displayName, Guid playerId) =>
        string.IsNullOrWhiteSpace(displayName)
            ? Loc.T("Игрок ") + playerId.ToString("N")[..6]
            : displayName;

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant. An unrecognized type is shown as its
    /// lowercase text; for example, "Mobile" is shown as "mobile".
    /// </summary>
    private static string ClientName(string? clientType) => clientType?.ToLowerInvariant() switch
    {
        "launcher" or "ft-launcher" => "CalbeTia Launcher",
        "web" => Loc.T("Сайт CalbeTia"),
        ""  or null => Loc.T("Приложение"),
        var value => value
    };

    private static SocialChatMessage ToModel(MessageResponse message) => new(
        message.Id,
        message.SenderPlayerId,
        message.RecipientPlayerId,
        message.Body,
        message.CreatedAt,
        message.ReadAt);

    /// <summary>
    /// A manifest that is not valid JSON yields an empty file list instead of failing the whole
    /// build list.
    /// </summary>
    private static SharedBuildInfo ToModel(BuildResponse build)
    {
        IReadOnlyList<SharedBuildFile> files = [];
        try
        {
            files = JsonSerializer.Deserialize<ManifestDocument>(build.ManifestJson, Json)?.Files ?? [];
        }
        catch (JsonException)
        {
        }

        return new SharedBuildInfo(
            build.Id,
            build.Code,
            build.DisplayCode,
            build.Name,
            build.MinecraftVersion,
            build.Loader,
            build.LoaderVersion,
            files,
            build.OwnerPlayerId,
            NameOf(build.OwnerDisplayName, build.OwnerPlayerId),
            build.RecipientPlayerIds ?? [],
            build.CreatedAt,
            build.ExpiresAt,
            !build.SeenAt.HasValue);
    }

    /// <summary>
    /// The private records mirror the API's JSON rows and are bound through the shared Web-default
    /// options.
    /// </summary>
    private sealed record FriendResponse(Guid FriendshipId, Guid FriendPlayerId, Guid InitiatedByPlayerId, string? DisplayName,
                                         string Status, DateTimeOffset CreatedAt, DateTimeOffset? AcceptedAt);
    private sealed record LookupResponse(Guid PlayerId, string? DisplayName);
    private sealed record MessageResponse(Guid Id, Guid SenderPlayerId, Guid RecipientPlayerId, string Body, DateTimeOffset CreatedAt, DateTimeOffset? ReadAt);
    private sealed record UnreadResponse(Guid FriendPlayerId, string? FriendDisplayName, int UnreadCount, MessageResponse LatestMessage);
    private sealed record SessionResponse(
        Guid Id,
        string? DeviceName,
        string? ClientType,
        DateTimeOffset CreatedAt,
        DateTimeOffset ExpiresAt,
        DateTimeOffset? RevokedAt,
        DateTimeOffset? LastUsedAt,
        bool Current,
        bool Active);
    /// <summary>
    /// Used both to write the manifest when sharing and to read it back in ToModel, so the two
    /// directions stay in the same shape.
    /// </summary>
    private sealed record ManifestDocument(string Format, SharedBuildFile[] Files);
    private sealed record BuildResponse(
        Guid Id,
        string Code,
        string DisplayCode,
        string Name,
        string MinecraftVersion,
        string Loader,
        string LoaderVersion,
        string ManifestJson,
        Guid OwnerPlayerId,
        string? OwnerDisplayName,
        IReadOnlyList<Guid> RecipientPlayerIds,
        DateTimeOffset CreatedAt,
        DateTimeOffset? ExpiresAt,
        DateTimeOffset? SeenAt);
}
