// Stand-in for the CalbeTia presence server (see Program.cs): what each player last published and who is connected.
using System.Net.WebSockets;
using System.Text.Json;

namespace CalbeTia.Stub;

public sealed partial class StubState
{
    public Dictionary<Guid, PlayerPresence> Presence { get; } = [];

    public List<PresenceConnection> PresenceConnections { get; } = [];

    public IEnumerable<Guid> FriendsOf(Guid playerId) =>
        Friendships.Where(friendship => friendship.Involves(playerId) && friendship.Status == Friendship.Accepted)
            .Select(friendship => friendship.Other(playerId));
}

public sealed class PlayerPresence
{
    public const string Offline = "offline";
    public const string Online = "online";

    public string Status { get; set; } = Offline;
    public string? Server { get; set; }
    public string? InstanceId { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>One open presence socket; sends go out one at a time, the snapshot first.</summary>
public sealed class PresenceConnection(Guid playerId, WebSocket socket)
{
    private readonly SemaphoreSlim _send = new(0, 1);

    public Guid PlayerId { get; } = playerId;

    /// <summary>Sends the first message, which the connection holds the send turn for since it was made.</summary>
    public async Task OpenAsync(object snapshot, CancellationToken cancellationToken)
    {
        try
        {
            await WriteAsync(snapshot, cancellationToken);
        }
        finally
        {
            _send.Release();
        }
    }

    public async Task SendAsync(object message, CancellationToken cancellationToken)
    {
        await _send.WaitAsync(cancellationToken);
        try
        {
            await WriteAsync(message, cancellationToken);
        }
        catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException)
        {
            // The receiving side went away; its own endpoint call cleans up.
        }
        finally
        {
            _send.Release();
        }
    }

    private Task WriteAsync(object message, CancellationToken cancellationToken) =>
        socket.State == WebSocketState.Open
            ? socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, StubState.Json), WebSocketMessageType.Text, true, cancellationToken)
            : Task.CompletedTask;
}
