/*
 * Keeps one background loop that connects to the presence WebSocket, reads JSON messages and
 * raises PresenceEventReceived for each snapshot or single-friend update. StartAsync starts the
 * loop once, PublishAsync stores the player's status and sends it on the current socket, and
 * StopAsync cancels the loop, closes the socket and waits for the loop to end. The gate lock
 * guards runCancellation, loop, socket and published, which the loop and callers share, while
 * sendLock keeps sends and the close from overlapping on the socket. Reconnect pauses start at one
 * second, double up to a minute and reset after each successful connect.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Friends;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Friends;
using SyneNix.Core.Services.Settings;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaFriends;

/// <summary>
/// Friends' statuses over the presence server's WebSocket: a snapshot on connect, then each friend's change.
/// The player's own status goes out on the same socket and again after every reconnect, which follows a drop
/// with a growing pause until <see cref="StopAsync"/>.
/// </summary>
public sealed class WebSocketFriendPresenceService : IFriendsPresenceService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A reassembled message above 1 MiB throws IOException, which the loop treats as a dropped
    /// connection and reconnects.
    /// </summary>
    private const int MaxMessageBytes = 1024 * 1024;

    private readonly ISettingsService settingsService;
    private readonly IAccessTokenProvider accessTokenProvider;
    private readonly ILogger logger;
    /// <summary>
    /// ClientWebSocket allows only one send at a time, so caller publishes, the resend after
    /// connecting and the close all queue here.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly object gate = new();
    /// <summary>
    /// Non-null only between StartAsync and StopAsync; the loop compares its own source with it to
    /// learn whether it is still the current run.
    /// </summary>
    private CancellationTokenSource? runCancellation;
    private Task? loop;
    /// <summary>
    /// The connected socket, or null between attempts and after stop.
    /// </summary>
    private ClientWebSocket? socket;
    /// <summary>
    /// Last status handed to PublishAsync, sent again on each connect and cleared by StopAsync.
    /// </summary>
    private FriendPresenceState? published;

    public WebSocketFriendPresenceService(
        ISettingsService settingsService,
        IAccessTokenProvider accessTokenProvider,
        ILogger<WebSocketFriendPresenceService>? logger = null)
    {
        this.settingsService = settingsService;
        this.accessTokenProvider = accessTokenProvider;
        this.logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    public event EventHandler<FriendPresenceEvent>? PresenceEventReceived;

    public bool IsConnected => socket?.State == WebSocketState.Open;

    /// <summary>The presence server's ws/wss address, or null when friend presence is off or no valid address is set.</summary>
    public static string? ResolveAddress(LauncherSettings settings)
    {
        return settings.EnableFriendPresence
               && Uri.TryCreate(settings.FtPresenceWsUrl?.Trim(), UriKind.Absolute, out Uri? address)
               && address.Scheme is "ws" or "wss"
            ? address.AbsoluteUri
            : null;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Settings are read before the lock, so a missing address throws even if a loop is already
        // running.
        string address = ResolveAddress(await settingsService.LoadAsync(cancellationToken))
            ?? throw new InvalidOperationException(Loc.T("Статусы друзей выключены или адрес сервера статусов не задан."));
        lock (gate)
        {
            // A second start while running returns without starting another loop.
            if (runCancellation is not null)
            {
                return;
            }

            CancellationTokenSource loopCancellation = new();
            runCancellation = loopCancellation;
            // The captured source is passed in so the loop can later tell whether a stop or a
            // newer start has replaced it.
            loop = Task.Run(() => RunAsync(new Uri(address), loopCancellation));
        }
    }

    /// <summary>Sends the player's status now when connected; it is kept and sent again after each reconnect.</summary>
    public async Task PublishAsync(FriendPresenceState state, CancellationToken cancellationToken)
    {
        ClientWebSocket? open;
        lock (gate)
        {
            // Before start or after stop the status is dropped, not stored.
            if (runCancellation is null)
            {
                return;
            }

            published = state;
            open = socket;
        }

        // While disconnected the status is only stored; the next successful connect sends it.
        if (open is null)
        {
            return;
        }

        try
        {
            await SendAsync(open, state, cancellationToken);
        }
        catch (Exception exception) when (exception is WebSocketException or IOException or ObjectDisposedException)
        {
            // Only socket and I/O failures are logged here; a cancelled caller token propagates to
            // the caller.
            logger.LogWarning(exception, "Friend presence could not be published; it is sent again after reconnecting.");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        CancellationTokenSource? stopping;
        Task? running;
        ClientWebSocket? open;
        lock (gate)
        {
            (stopping, running, open) = (runCancellation, loop, socket);
            (runCancellation, loop, published) = (null, null, null);
        }

        // Never started or already stopped, so repeated stops and DisposeAsync return at once.
        if (stopping is null)
        {
            return;
        }

        // Cancelled first, so the loop does not reconnect after the close below and its connect or
        // delay ends in cancellation.
        stopping.Cancel();
        if (open is not null)
        {
            // Closing from this side is what ends ReceiveAsync, since that read takes no
            // cancellation token.
            await CloseAsync(open, cancellationToken);
        }

        // running is set together with stopping in StartAsync, so it is non-null here; the source
        // is disposed only after the loop that reads it has finished.
        await running!;
        stopping.Dispose();
    }

    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None);

    private async Task RunAsync(Uri address, CancellationTokenSource loopCancellation)
    {
        TimeSpan delay = FirstRetryDelay;
        while (!loopCancellation.IsCancellationRequested)
        {
            using ClientWebSocket connection = new();
            try
            {
                // The token is fetched for each attempt, so a reconnect carries the current one.
                string? token = await accessTokenProvider.GetAccessTokenAsync(loopCancellation.Token);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    connection.Options.SetRequestHeader("Authorization", "Bearer " + token);
                }

                await connection.ConnectAsync(address, loopCancellation.Token);
                lock (gate)
                {
                    // If a stop or a new start happened during the connect, this loop is stale and
                    // returns without exposing its socket; the using declaration disposes the
                    // connection.
                    if (runCancellation != loopCancellation)
                    {
                        return;
                    }

                    socket = connection;
                }

                // The pause resets only after a successful connect, so a server that accepts and
                // then drops the connection yields one-second pauses.
                delay = FirstRetryDelay;
                if (published is { } state)
                {
                    // The stored status is sent once per connect, before any messages are read.
                    await SendAsync(connection, state, loopCancellation.Token);
                }

                // Returns when the server sends a close; the loop then pauses and reconnects just
                // as after an error.
                await ReceiveAsync(connection);
            }
            catch (OperationCanceledException) when (loopCancellation.IsCancellationRequested)
            {
                // Cancellation caused by a stop ends the loop; other cancellations fall to the
                // next handler and lead to a retry.
                return;
            }
            catch (Exception exception) when (exception is WebSocketException or IOException or HttpRequestException
                                                  or InvalidOperationException or OperationCanceledException)
            {
                // Failures that happen because of a stop are not logged.
                if (!loopCancellation.IsCancellationRequested)
                {
                    logger.LogWarning(exception, "Friend presence connection dropped; reconnecting in {Delay}.", delay);
                }
            }
            finally
            {
                lock (gate)
                {
                    // Clears the field only if it still holds this connection, so an older loop
                    // does not clear a newer socket.
                    if (socket == connection)
                    {
                        socket = null;
                    }
                }
            }

            try
            {
                await Task.Delay(delay, loopCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The pauses run 1, 2, 4, 8, 16 and 32 seconds, then 60 seconds each while failures
            // continue.
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxRetryDelay.Ticks));
        }
    }

    /// <summary>Reads messages until the server closes the socket; a stop closes it from this side.</summary>
    private async Task ReceiveAsync(ClientWebSocket connection)
    {
        // Frames are read in 8 KiB chunks and appended to message until EndOfMessage.
        byte[] buffer = new byte[8192];
        using MemoryStream message = new();
        while (true)
        {
            // No token is passed; a stop ends this read by closing or aborting the socket, which
            // arrives here as a close or an exception.
            ValueWebSocketReceiveResult result = await connection.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            message.Write(buffer, 0, result.Count);
            // Checked after every chunk, so the limit holds for a message split across many
            // frames.
            if (message.Length > MaxMessageBytes)
            {
                throw new IOException("A presence message is larger than 1 MiB.");
            }

            if (result.EndOfMessage)
            {
                // Binary messages are reassembled but then discarded.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    try
                    {
                        // GetBuffer avoids a copy; only the first Length bytes belong to this
                        // message.
                        Handle(message.GetBuffer().AsSpan(0, (int)message.Length));
                    }
                    catch (JsonException exception)
                    {
                        // Only JsonException is skipped here, so a malformed message does not drop
                        // the connection.
                        logger.LogWarning(exception, "A friend presence message was not understood and is skipped.");
                    }
                }

                // Resetting the length keeps the stream's capacity for the next message.
                message.SetLength(0);
            }
        }
    }

    private void Handle(ReadOnlySpan<byte> json)
    {
        // A JSON null gives a null message, which falls to the discard arm.
        Wire? message = JsonSerializer.Deserialize<Wire>(json, Json);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Snapshot entries without a friend id are dropped, a missing name falls back to the id as
        // a hyphenated GUID, and an unknown status becomes Offline. A presence message without
        // friendId, or any other type, raises no event.
        FriendPresenceEvent? presenceEvent = message switch
        {
            { Type: "snapshot" } => new FriendPresenceEvent(
                FriendPresenceEventKind.Snapshot, null, null, null, null, null, null, now,
                (message.Friends ?? [])
                    .Where(friend => friend.FriendId is not null)
                    .Select(friend => new FriendPresenceEntry(
                        friend.FriendId!.Value,
                        friend.DisplayName ?? friend.FriendId.Value.ToString("D"),
                        StatusOf(friend.Status),
                        null,
                        friend.ServerName))
                    .ToArray()),
            { Type: "presence", FriendId: { } friendId } => new FriendPresenceEvent(
                KindOf(StatusOf(message.Status)), friendId, null, message.DisplayName, null, null, null, now,
                ServerName: message.ServerName),
            _ => null,
        };

        if (presenceEvent is not null)
        {
            // Handlers run on the loop's thread inside the receive loop, so reading waits until
            // they return.
            PresenceEventReceived?.Invoke(this, presenceEvent);
        }
    }

    /// <summary>Publishes the status; the server is left out unless the player shares it with friends.</summary>
    private async Task SendAsync(ClientWebSocket connection, FriendPresenceState state, CancellationToken cancellationToken)
    {
        // ShareServerWithFriends is read at each send, so a change applies from the next publish
        // or reconnect.
        LauncherSettings settings = await settingsService.LoadAsync(cancellationToken);
        // The status enum name is camelCased, so FriendStatus.Playing goes out as playing; the
        // server field is null unless sharing is on.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "publish",
            status = JsonNamingPolicy.CamelCase.ConvertName(state.Status.ToString()),
            currentServer = settings.ShareServerWithFriends ? state.CurrentServer : null,
            currentInstanceId = state.CurrentInstanceId,
        }, Json);
        // The payload is built before taking the lock, so the lock covers only the send itself.
        await sendLock.WaitAsync(cancellationToken);
        try
        {
            await connection.SendAsync(payload, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            sendLock.Release();
        }
    }

    private async Task CloseAsync(ClientWebSocket open, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The close waits at most five seconds in total, for both the send lock and the closing
        // handshake.
        timeout.CancelAfter(CloseTimeout);
        try
        {
            await sendLock.WaitAsync(timeout.Token);
            try
            {
                await open.CloseAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            }
            finally
            {
                sendLock.Release();
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // On timeout or failure the socket is aborted, which also ends a pending receive.
            open.Abort();
        }
    }

    /// <summary>
    /// Null, unknown names and numeric strings that are not defined values all become Offline;
    /// IsDefined rejects a number such as 42 that TryParse accepts.
    /// </summary>
    private static FriendStatus StatusOf(string? status) =>
        Enum.TryParse(status, ignoreCase: true, out FriendStatus parsed) && Enum.IsDefined(parsed) ? parsed : FriendStatus.Offline;

    /// <summary>
    /// Every status other than Playing and Offline is reported as online.
    /// </summary>
    private static FriendPresenceEventKind KindOf(FriendStatus status) => status switch
    {
        FriendStatus.Playing => FriendPresenceEventKind.FriendPlaying,
        FriendStatus.Offline => FriendPresenceEventKind.FriendOffline,
        _ => FriendPresenceEventKind.FriendOnline,
    };

    /// <summary>A server message: a <c>snapshot</c> with <see cref="Friends"/>, or one friend's <c>presence</c>.</summary>
    private sealed record Wire(
        string? Type,
        Guid? FriendId,
        string? DisplayName,
        string? Status,
        string? ServerName,
        IReadOnlyList<Wire>? Friends);
}
