// Stand-in for the CalbeTia presence server (WebSocketFriendPresenceService): friends' statuses over a WebSocket.
using System.Net.WebSockets;
using System.Text.Json;

namespace CalbeTia.Stub;

public static class PresenceEndpoints
{
    private const int MessageLimit = 64 * 1024;
    private static readonly string[] Statuses = [PlayerPresence.Offline, PlayerPresence.Online, "playing", "doNotDisturb"];

    public static void Map(WebApplication app)
    {
        app.UseWebSockets();
        app.Map("/presence/ws", Connect);
    }

    /// <summary>Sends the caller's friends' statuses, then takes the caller's publishes and passes every change on to the
    /// caller's connected friends; the caller is online while connected and offline after the last socket closes.</summary>
    private static async Task<IResult> Connect(HttpContext http, StubState state)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            return AuthEndpoints.Problem(400, "websocket_required", "Connect with a WebSocket.");
        }

        if (state.Caller(http.Request) is not { } player)
        {
            return AuthEndpoints.Problem(401, "unauthorized", "Sign in required.");
        }

        CancellationToken aborted = http.RequestAborted;
        using WebSocket socket = await http.WebSockets.AcceptWebSocketAsync();
        PresenceConnection connection = new(player.Id, socket);
        object snapshot;
        bool first;
        lock (state.Sync)
        {
            first = state.PresenceConnections.All(item => item.PlayerId != player.Id);
            state.PresenceConnections.Add(connection);
            snapshot = new { type = "snapshot", friends = state.FriendsOf(player.Id).Select(id => Entry(state, id)).ToList() };
        }

        try
        {
            await connection.OpenAsync(snapshot, aborted);
            if (first)
            {
                await ChangeAsync(state, player.Id, PlayerPresence.Online, null, null);
            }

            while (await ReceiveAsync(socket, aborted) is { } message)
            {
                if (Parse(message) is { } publish)
                {
                    await ChangeAsync(state, player.Id, publish.Status!, publish.CurrentServer, publish.CurrentInstanceId);
                }
            }

            if (socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, aborted);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            bool last;
            lock (state.Sync)
            {
                state.PresenceConnections.Remove(connection);
                last = state.PresenceConnections.All(item => item.PlayerId != player.Id);
            }

            if (last)
            {
                await ChangeAsync(state, player.Id, PlayerPresence.Offline, null, null);
            }
        }

        return Results.Empty;
    }

    private static async Task ChangeAsync(StubState state, Guid playerId, string status, string? server, string? instanceId)
    {
        object message;
        List<PresenceConnection> friends;
        lock (state.Sync)
        {
            if (!state.Presence.TryGetValue(playerId, out PlayerPresence? presence))
            {
                state.Presence[playerId] = presence = new PlayerPresence();
            }

            bool offline = status == PlayerPresence.Offline;
            presence.Status = status;
            presence.Server = offline ? null : server;
            presence.InstanceId = offline ? null : instanceId;
            presence.UpdatedAt = DateTimeOffset.UtcNow;
            message = Entry(state, playerId, "presence");
            HashSet<Guid> friendIds = state.FriendsOf(playerId).ToHashSet();
            friends = state.PresenceConnections.Where(connection => friendIds.Contains(connection.PlayerId)).ToList();
        }

        foreach (PresenceConnection friend in friends)
        {
            await friend.SendAsync(message, CancellationToken.None);
        }
    }

    /// <summary>A player's status as friends see it: a snapshot row, or with a <paramref name="type"/> a message of its own.</summary>
    private static Dictionary<string, object?> Entry(StubState state, Guid playerId, string? type = null)
    {
        PlayerPresence? presence = state.Presence.GetValueOrDefault(playerId);
        Dictionary<string, object?> entry = type is null ? [] : new() { ["type"] = type };
        entry["friendId"] = playerId;
        entry["displayName"] = state.FindPlayer(playerId)?.DisplayName;
        entry["status"] = presence?.Status ?? PlayerPresence.Offline;
        entry["serverName"] = presence?.Server;
        entry["instanceId"] = presence?.InstanceId;
        entry["updatedAt"] = presence?.UpdatedAt;
        return entry;
    }

    /// <summary>The next whole text message, or null once the client closes.</summary>
    private static async Task<byte[]?> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[4096];
        using MemoryStream message = new();
        while (true)
        {
            ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
            if (message.Length > MessageLimit)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "64 KiB at most.", cancellationToken);
                return null;
            }

            if (result.EndOfMessage)
            {
                return message.ToArray();
            }
        }
    }

    /// <summary>A valid <c>publish</c> with its status spelled as the service spells it, or null.</summary>
    private static PublishBody? Parse(byte[] message)
    {
        try
        {
            PublishBody? body = JsonSerializer.Deserialize<PublishBody>(message, StubState.Json);
            string? status = Statuses.FirstOrDefault(item => string.Equals(item, body?.Status, StringComparison.OrdinalIgnoreCase));
            return body is { Type: "publish" } && status is not null && (body.CurrentServer?.Length ?? 0) <= 255
                ? body with { Status = status }
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record PublishBody(string? Type, string? Status, string? CurrentServer, string? CurrentInstanceId);
}
