// Stand-in for the CalbeTia back end's player social API (HttpSocialService, HttpFriendsService): friends, groups, chats, shared builds, sessions.
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeTia.Stub;

public static class SocialEndpoints
{
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int FriendLimit = 1000;
    private const int GroupLimit = 50;
    private const int MaxMessageLength = 2000;

    public static void Map(WebApplication app)
    {
        RouteGroupBuilder me = app.MapGroup("/api/v1/player/me").AddEndpointFilter(async (context, next) =>
        {
            HttpContext http = context.HttpContext;
            if (http.RequestServices.GetRequiredService<StubState>().Caller(http.Request) is not { } player)
            {
                return AuthEndpoints.Problem(401, "unauthorized", "Sign in required.");
            }

            http.Items[nameof(Player)] = player;
            return await next(context);
        });

        me.MapGet("/players/lookup", Lookup);
        me.MapGet("/friends", Friends);
        me.MapPost("/friends/{id:guid}/request", RequestFriend);
        me.MapPost("/friends/{id:guid}/accept", Accept);
        me.MapDelete("/friends/{id:guid}", RemoveFriend);

        me.MapGet("/friend-groups", Groups);
        me.MapPost("/friend-groups", CreateGroup);
        me.MapPost("/friend-groups/{groupId:guid}/members/{friendId:guid}", AddMember);
        me.MapGet("/social/groups", SocialGroups);

        me.MapGet("/chats/unread", Unread);
        me.MapGet("/chats/{id:guid}/messages", Messages);
        me.MapPost("/chats/{id:guid}/messages", SendMessage);
        me.MapPost("/chats/{id:guid}/read", MarkRead);

        me.MapPost("/shared-builds", ShareBuild);
        me.MapGet("/shared-builds/incoming", IncomingBuilds);
        me.MapGet("/shared-builds/mine", MyBuilds);
        me.MapGet("/shared-builds/by-code/{code}", BuildByCode);
        me.MapDelete("/shared-builds/{id:guid}", DeleteBuild);

        me.MapGet("/security/sessions", Sessions);
        me.MapDelete("/security/sessions/{id:guid}", RevokeSession);
        me.MapPost("/security/sessions/revoke-others", RevokeOthers);
    }

    private static Player Me(HttpContext http) => (Player)http.Items[nameof(Player)]!;

    private static IResult Json(object value, int status = 200) => Results.Json(value, StubState.Json, statusCode: status);

    private static IResult NotFriends() => AuthEndpoints.Problem(403, "not_friends", "Only friends can do this.");

    private static IResult Lookup(StubState state, string? name)
    {
        string wanted = name?.Trim() ?? string.Empty;
        lock (state.Sync)
        {
            List<Player> active = state.Players.Where(player => player.Active).ToList();
            List<Player> matches = active.Where(player => string.Equals(player.Login, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0)
            {
                matches = active.Where(player => string.Equals(player.DisplayName, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            return matches.Count switch
            {
                0 => AuthEndpoints.Problem(404, "player_not_found", "No player has that name."),
                1 => Json(new { playerId = matches[0].Id, displayName = matches[0].DisplayName }),
                _ => AuthEndpoints.Problem(409, "player_name_ambiguous", "Several players have that name."),
            };
        }
    }

    private static IResult Friends(HttpContext http, StubState state, string? status)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            return Json(state.Friendships
                .Where(friendship => friendship.Involves(me) && (status is null || friendship.Status == status))
                .Select(friendship => FriendJson(state, friendship, me))
                .ToList());
        }
    }

    private static IResult RequestFriend(HttpContext http, StubState state, Guid id)
    {
        Guid me = Me(http).Id;
        if (id == me)
        {
            return AuthEndpoints.Problem(400, "invalid_friendship", "You cannot befriend yourself.");
        }

        lock (state.Sync)
        {
            if (state.FindPlayer(id) is not { Active: true })
            {
                return AuthEndpoints.Problem(404, "friend_player_not_found", "No such player.");
            }

            Friendship? friendship = state.FindFriendship(me, id);
            if (friendship is null)
            {
                if (state.Friendships.Count(item => item.Involves(me)) >= FriendLimit || state.Friendships.Count(item => item.Involves(id)) >= FriendLimit)
                {
                    return AuthEndpoints.Problem(409, "friend_limit_reached", "Too many friends and requests.");
                }

                friendship = new Friendship(me, id);
                state.Friendships.Add(friendship);
            }
            else if (friendship.Status == Friendship.Pending && friendship.AddresseeId == me)
            {
                friendship.Accept();
            }

            return Json(FriendJson(state, friendship, me));
        }
    }

    private static IResult Accept(HttpContext http, StubState state, Guid id)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            if (state.FindFriendship(me, id) is not { } friendship || (friendship.Status == Friendship.Pending && friendship.AddresseeId != me))
            {
                return AuthEndpoints.Problem(404, "friend_request_not_found", "No friend request from that player.");
            }

            friendship.Accept();
            return Json(FriendJson(state, friendship, me));
        }
    }

    private static IResult RemoveFriend(HttpContext http, StubState state, Guid id)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            if (state.FindFriendship(me, id) is not { } friendship)
            {
                return AuthEndpoints.Problem(404, "friendship_not_found", "That player is not a friend.");
            }

            state.Friendships.Remove(friendship);
            foreach (FriendGroupState group in state.FriendGroups)
            {
                if ((group.OwnerId == me && group.MemberPlayerIds.Remove(id)) || (group.OwnerId == id && group.MemberPlayerIds.Remove(me)))
                {
                    group.UpdatedAt = DateTimeOffset.UtcNow;
                }
            }

            return Results.NoContent();
        }
    }

    private static IResult Groups(HttpContext http, StubState state)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            return Json(GroupsOf(state, me).Select(GroupJson).ToList());
        }
    }

    private static IResult CreateGroup(HttpContext http, StubState state, GroupBody body)
    {
        Guid me = Me(http).Id;
        string name = body.Name?.Trim() ?? string.Empty;
        if (name.Length is < 1 or > 64 || name.Any(char.IsControl))
        {
            return AuthEndpoints.Problem(400, "invalid_display_name", "The group name is empty, too long or has control characters.");
        }

        lock (state.Sync)
        {
            if (GroupsOf(state, me).Count() >= GroupLimit)
            {
                return AuthEndpoints.Problem(409, "friend_group_limit_reached", "Too many friend groups.");
            }

            FriendGroupState group = new(me, name, body.SortOrder, body.SettingsJson ?? "{}");
            state.FriendGroups.Add(group);
            return Json(GroupJson(group), 201);
        }
    }

    private static IResult AddMember(HttpContext http, StubState state, Guid groupId, Guid friendId)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            if (GroupsOf(state, me).FirstOrDefault(group => group.Id == groupId) is not { } group)
            {
                return AuthEndpoints.Problem(404, "friend_group_not_found", "No such friend group.");
            }

            if (!state.AreFriends(me, friendId))
            {
                return NotFriends();
            }

            if (!group.MemberPlayerIds.Contains(friendId))
            {
                group.MemberPlayerIds.Add(friendId);
                group.UpdatedAt = DateTimeOffset.UtcNow;
            }

            return Json(GroupJson(group));
        }
    }

    private static IResult SocialGroups(HttpContext http, StubState state)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            return Json(GroupsOf(state, me).Select(group => new
            {
                id = group.Id,
                name = group.Name,
                friends = group.MemberPlayerIds.Select(id => new
                {
                    id,
                    displayName = state.FindPlayer(id)?.DisplayName ?? id.ToString("D"),
                    status = 0,
                    currentServer = (string?)null,
                    lastSeen = state.FindFriendship(me, id)?.UpdatedAt ?? group.UpdatedAt,
                }).ToList(),
            }).ToList());
        }
    }

    private static IResult Unread(HttpContext http, StubState state)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            return Json(state.ChatMessages
                .Where(message => message.RecipientPlayerId == me && message.ReadAt is null)
                .GroupBy(message => message.SenderPlayerId)
                .Select(chat => new
                {
                    friendPlayerId = chat.Key,
                    friendDisplayName = state.FindPlayer(chat.Key)?.DisplayName,
                    unreadCount = chat.Count(),
                    latestMessage = chat.Last(),
                })
                .ToList());
        }
    }

    /// <summary>The newest <paramref name="limit"/> messages older than <paramref name="before"/>, oldest first.</summary>
    private static IResult Messages(HttpContext http, StubState state, Guid id, int? limit, DateTimeOffset? before)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            if (!state.AreFriends(me, id))
            {
                return NotFriends();
            }

            return Json(state.ChatMessages
                .Where(message => message.Between(me, id) && (before is null || message.CreatedAt < before))
                .TakeLast(Math.Clamp(limit ?? 50, 1, 200))
                .ToList());
        }
    }

    private static IResult SendMessage(HttpContext http, StubState state, Guid id, MessageBody body)
    {
        Guid me = Me(http).Id;
        string text = body.Body?.Trim() ?? string.Empty;
        if (text.Length is 0 or > MaxMessageLength)
        {
            return AuthEndpoints.Problem(400, "invalid_content", $"A message holds 1 to {MaxMessageLength} characters.");
        }

        lock (state.Sync)
        {
            if (!state.AreFriends(me, id))
            {
                return NotFriends();
            }

            ChatMessage message = new(me, id, text);
            state.ChatMessages.Add(message);
            return Json(message, 201);
        }
    }

    private static IResult MarkRead(HttpContext http, StubState state, Guid id)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            foreach (ChatMessage message in state.ChatMessages.Where(message => message.SenderPlayerId == id && message.RecipientPlayerId == me && message.ReadAt is null))
            {
                message.ReadAt = now;
            }

            return Results.NoContent();
        }
    }

    private static IResult ShareBuild(HttpContext http, StubState state, BuildBody body)
    {
        Guid me = Me(http).Id;
        string name = body.Name?.Trim() ?? string.Empty;
        if (name.Length is < 1 or > 100 || string.IsNullOrWhiteSpace(body.MinecraftVersion) || !ValidManifest(body.ManifestJson))
        {
            return AuthEndpoints.Problem(400, "invalid_content", "The build needs a name, a game version and a manifest of relative file paths.");
        }

        lock (state.Sync)
        {
            List<Guid> recipients = (body.RecipientPlayerIds ?? []).Distinct().ToList();
            if (recipients.Any(recipient => !state.AreFriends(me, recipient)))
            {
                return NotFriends();
            }

            string code;
            do
            {
                code = RandomNumberGenerator.GetString(CodeAlphabet, 10);
            }
            while (state.SharedBuilds.Any(build => build.Code == code));

            SharedBuild shared = new()
            {
                Code = code,
                Name = name,
                MinecraftVersion = body.MinecraftVersion!.Trim(),
                Loader = body.Loader ?? string.Empty,
                LoaderVersion = body.LoaderVersion ?? string.Empty,
                ManifestJson = body.ManifestJson!,
                OwnerPlayerId = me,
                RecipientPlayerIds = recipients,
            };
            state.SharedBuilds.Add(shared);
            return Json(BuildJson(state, shared, me), 201);
        }
    }

    private static IResult IncomingBuilds(HttpContext http, StubState state)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            return Json(state.SharedBuilds
                .Where(build => build.RecipientPlayerIds.Contains(me) && build.ExpiresAt > DateTimeOffset.UtcNow)
                .OrderByDescending(build => build.CreatedAt)
                .Select(build => BuildJson(state, build, me))
                .ToList());
        }
    }

    private static IResult MyBuilds(HttpContext http, StubState state)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            return Json(state.SharedBuilds
                .Where(build => build.OwnerPlayerId == me)
                .OrderByDescending(build => build.CreatedAt)
                .Select(build => BuildJson(state, build, me))
                .ToList());
        }
    }

    /// <summary>Anyone signed in may open a build by its code; a recipient's first look marks it seen.</summary>
    private static IResult BuildByCode(HttpContext http, StubState state, string code)
    {
        Guid me = Me(http).Id;
        string normalized = new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        lock (state.Sync)
        {
            if (state.SharedBuilds.FirstOrDefault(build => build.Code == normalized && build.ExpiresAt > DateTimeOffset.UtcNow) is not { } shared)
            {
                return AuthEndpoints.Problem(404, "shared_build_not_found", "No build has that code, or it expired.");
            }

            object answer = BuildJson(state, shared, me);
            if (shared.RecipientPlayerIds.Contains(me))
            {
                shared.SeenAt.TryAdd(me, DateTimeOffset.UtcNow);
            }

            return Json(answer);
        }
    }

    private static IResult DeleteBuild(HttpContext http, StubState state, Guid id)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            return state.SharedBuilds.RemoveAll(build => build.Id == id && build.OwnerPlayerId == me) > 0
                ? Results.NoContent()
                : AuthEndpoints.Problem(404, "shared_build_not_found", "You have no shared build with that id.");
        }
    }

    private static IResult Sessions(HttpContext http, StubState state)
    {
        Guid me = Me(http).Id;
        Guid? current = state.CallerSession(http.Request);
        lock (state.Sync)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return Json(state.Sessions
                .Where(session => session.PlayerId == me)
                .OrderByDescending(session => session.CreatedAt)
                .Select(session => new
                {
                    session.Id,
                    session.DeviceName,
                    session.ClientType,
                    session.CreatedAt,
                    session.ExpiresAt,
                    session.RevokedAt,
                    session.LastUsedAt,
                    current = session.Id == current,
                    active = session.RevokedAt is null && session.ExpiresAt > now,
                })
                .ToList());
        }
    }

    private static IResult RevokeSession(HttpContext http, StubState state, Guid id)
    {
        Guid me = Me(http).Id;
        lock (state.Sync)
        {
            if (!state.Sessions.Any(session => session.Id == id && session.PlayerId == me))
            {
                return AuthEndpoints.Problem(404, "session_not_found", "You have no session with that id.");
            }

            state.RevokeSession(id);
            return Results.NoContent();
        }
    }

    private static IResult RevokeOthers(HttpContext http, StubState state)
    {
        Guid me = Me(http).Id;
        Guid? current = state.CallerSession(http.Request);
        lock (state.Sync)
        {
            foreach (AccountSessionState session in state.Sessions.Where(session => session.PlayerId == me && session.Id != current))
            {
                state.RevokeSession(session.Id);
            }

            return Results.NoContent();
        }
    }

    private static IEnumerable<FriendGroupState> GroupsOf(StubState state, Guid owner) =>
        state.FriendGroups.Where(group => group.OwnerId == owner).OrderBy(group => group.SortOrder).ThenBy(group => group.CreatedAt);

    private static object FriendJson(StubState state, Friendship friendship, Guid me)
    {
        Guid other = friendship.Other(me);
        return new
        {
            friendshipId = friendship.Id,
            friendPlayerId = other,
            initiatedByPlayerId = friendship.RequesterId,
            displayName = state.FindPlayer(other)?.DisplayName,
            friendship.Status,
            friendship.CreatedAt,
            friendship.UpdatedAt,
            friendship.AcceptedAt,
        };
    }

    private static object GroupJson(FriendGroupState group) => new
    {
        group.Id,
        group.Name,
        group.SortOrder,
        group.MemberPlayerIds,
        group.SettingsJson,
        group.CreatedAt,
        group.UpdatedAt,
    };

    private static object BuildJson(StubState state, SharedBuild build, Guid viewer) => new
    {
        build.Id,
        build.Code,
        build.DisplayCode,
        build.Name,
        build.MinecraftVersion,
        build.Loader,
        build.LoaderVersion,
        build.ManifestJson,
        build.OwnerPlayerId,
        ownerDisplayName = state.FindPlayer(build.OwnerPlayerId)?.DisplayName,
        build.RecipientPlayerIds,
        build.CreatedAt,
        build.ExpiresAt,
        seenAt = viewer == build.OwnerPlayerId ? build.CreatedAt : build.SeenAt.TryGetValue(viewer, out DateTimeOffset seen) ? seen : (DateTimeOffset?)null,
    };

    /// <summary>A manifest is a JSON object whose <c>files</c> are relative paths inside the profile.</summary>
    private static bool ValidManifest(string? manifestJson)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(manifestJson ?? string.Empty);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("files", out JsonElement files)
                   && files.ValueKind == JsonValueKind.Array
                   && files.EnumerateArray().All(file =>
                       file.ValueKind == JsonValueKind.Object
                       && file.TryGetProperty("path", out JsonElement path)
                       && path.ValueKind == JsonValueKind.String
                       && path.GetString() is { Length: > 0 } text
                       && !Path.IsPathRooted(text)
                       && !text.Contains(':')
                       && !text.Replace('\\', '/').Split('/').Contains(".."));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private sealed record GroupBody(string? Name, int SortOrder, string? SettingsJson);

    private sealed record MessageBody(string? Body);

    private sealed record BuildBody(
        string? Name,
        string? MinecraftVersion,
        string? Loader,
        string? LoaderVersion,
        string? ManifestJson,
        List<Guid>? RecipientPlayerIds);
}
