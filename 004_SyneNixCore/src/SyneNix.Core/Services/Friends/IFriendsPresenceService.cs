/*
 * Friend presence contract: StartAsync and StopAsync are paired, IsConnected reports the
 * connection, and PublishAsync sends a state. Incoming events arrive through
 * PresenceEventReceived, and the service is async-disposable.
 */
using SyneNix.Core.Models.Friends;

namespace SyneNix.Core.Services.Friends;

public interface IFriendsPresenceService : IAsyncDisposable
{
    event EventHandler<FriendPresenceEvent>? PresenceEventReceived;

    bool IsConnected { get; }

    Task StartAsync(CancellationToken cancellationToken);

    Task PublishAsync(
        FriendPresenceState state,
        CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
