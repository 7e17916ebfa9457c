/*
 * Keeps a live view of which friends are online or playing, and switches the presence service on
 * or off to follow the current account and settings. Start subscribes to presence and account
 * events and launches a background loop that re-evaluates every thirty seconds, while account
 * changes trigger extra evaluations. Evaluation stops the service when presence is unwanted or the
 * account changed, starts it when wanted, then publishes local state. Game start and end calls
 * keep a count that decides between Online and Playing. Incoming events update two concurrent maps
 * read by StatusOf and ServerOf, raising Changed after each applied update.
 */
using System.Collections.Concurrent;
using SyneNix.App.Services.Auth;
using SyneNix.Core.Models.Friends;
using SyneNix.Core.Services.Friends;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaFriends;
using Microsoft.Extensions.Logging;

namespace SyneNix.App.Services.Friends;

public sealed class FriendPresenceCoordinator : IDisposable
{
    public static readonly TimeSpan SettingsCheckInterval = TimeSpan.FromSeconds(30);

    private readonly IFriendsPresenceService _presence;
    private readonly IAccountSessionService _accounts;
    private readonly ISettingsService _settings;
    private readonly ILogger<FriendPresenceCoordinator> _logger;
    /// <summary>
    /// Holds only friends that are not offline; StatusOf returns default(FriendStatus) for any
    /// friend missing here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FriendStatus> _statuses = new();
    /// <summary>
    /// Holds a trimmed server name only for friends currently Playing with a non-blank name.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _servers = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Serializes evaluations so the loop and account-change handlers cannot start or stop the
    /// service at the same time.
    /// </summary>
    private readonly SemaphoreSlim _evaluateGate = new(1, 1);
    private Task? _loop;
    private bool _running;
    /// <summary>
    /// Account the running service was started for; a different current account forces a stop and
    /// restart on the next evaluation.
    /// </summary>
    private Guid? _account;
    private int _runningGames;
    private string? _server;

    public FriendPresenceCoordinator(IFriendsPresenceService presence, IAccountSessionService accounts, ISettingsService settings, ILogger<FriendPresenceCoordinator> logger)
    {
        _presence = presence;
        _accounts = accounts;
        _settings = settings;
        _logger = logger;
    }

    public event EventHandler? Changed;

    public FriendStatus StatusOf(Guid friendId) => _statuses.GetValueOrDefault(friendId);

    public string? ServerOf(Guid friendId) => _servers.GetValueOrDefault(friendId);

    public void Start()
    {
        // Repeated Start calls return here, so handlers are subscribed and the loop launched once.
        if (_loop is not null)
            return;

        _presence.PresenceEventReceived += OnPresenceEvent;
        _accounts.AccountChanged += OnAccountChanged;
        _accounts.SessionChanged += OnAccountChanged;
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    public Task GameStartedAsync(string? server)
    {
        Interlocked.Increment(ref _runningGames);
        // The latest game's server wins; with two games running, ending one keeps this server
        // until the count reaches zero.
        _server = server;
        return PublishAsync();
    }

    public Task GameEndedAsync()
    {
        // Clamping keeps an unmatched end call from leaving a negative count: count 1 goes to 0
        // and clears the server, count 2 goes to 1 and stays Playing.
        if (Interlocked.Decrement(ref _runningGames) <= 0)
        {
            _runningGames = 0;
            _server = null;
        }

        return PublishAsync();
    }

    public async Task EvaluateAsync(CancellationToken cancellationToken)
    {
        await _evaluateGate.WaitAsync(cancellationToken);
        try
        {
            var settings = await _settings.LoadAsync(cancellationToken);
            var account = _accounts.Current?.AccountId;
            // Presence is wanted only with a signed-in account, the setting enabled and a
            // non-blank resolved address.
            var wanted = account is not null &&
                settings.EnableFriendPresence &&
                !string.IsNullOrWhiteSpace(WebSocketFriendPresenceService.ResolveAddress(settings));

            // Switching from account A to B while running stops the service here, and the block
            // below restarts it for B in the same pass.
            if (_running &&
                (!wanted || account != _account))
            {
                await _presence.StopAsync(cancellationToken);
                _running = false;
                // Old session's friend states are dropped so readers notified by Changed do not
                // show stale presence.
                _statuses.Clear();
                _servers.Clear();
                Changed?.Invoke(this, EventArgs.Empty);
            }

            if (wanted && !_running)
            {
                _account = account;
                await _presence.StartAsync(cancellationToken);
                _running = true;
                await PublishAsync();
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            _logger.LogWarning(exception, "Friend presence could not be switched.");
        }
        finally
        {
            _evaluateGate.Release();
        }
    }

    private Task PublishAsync()
    {
        // Nothing is sent while stopped; EvaluateAsync publishes after starting, so games counted
        // meanwhile are still reported.
        if (!_running)
            return Task.CompletedTask;

        var state = new FriendPresenceState(
            _runningGames > 0 ? FriendStatus.Playing : FriendStatus.Online,
            _server,
            null,
            DateTimeOffset.UtcNow);
        return _presence.PublishAsync(state, CancellationToken.None);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The first evaluation runs immediately, later ones every SettingsCheckInterval.
            await EvaluateAsync(cancellationToken);
            try
            {
                await Task.Delay(SettingsCheckInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Dispose cancels the stop token, which ends the loop here.
                break;
            }
        }
    }

    /// <summary>
    /// The task is discarded; the evaluation gate keeps it from overlapping the loop's own
    /// evaluation.
    /// </summary>
    private void OnAccountChanged(object? sender, EventArgs e) => _ = EvaluateAsync(_stop.Token);

    public void OnPresenceEvent(object? sender, FriendPresenceEvent presenceEvent)
    {
        switch (presenceEvent.Kind)
        {
            // A snapshot replaces all state; offline entries are skipped so both maps list only
            // present friends.
            case FriendPresenceEventKind.Snapshot:
                _statuses.Clear();
                _servers.Clear();
                foreach (var entry in presenceEvent.Snapshot ?? [])
                {
                    if (entry.Status == FriendStatus.Offline)
                        continue;
                    _statuses[entry.FriendId] = entry.Status;
                    SetServer(entry.FriendId, entry.Status, entry.ServerName);
                }
                break;
            case FriendPresenceEventKind.FriendOnline:
                // Events without a friend id return before Changed, so nothing is announced.
                if (presenceEvent.FriendId is not { } connected)
                    return;
                _statuses[connected] = FriendStatus.Online;
                // Going Online drops any server name left from a previous Playing state.
                _servers.TryRemove(connected, out _);
                break;
            case FriendPresenceEventKind.FriendPlaying:
                if (presenceEvent.FriendId is not { } inGame)
                    return;
                _statuses[inGame] = FriendStatus.Playing;
                SetServer(inGame, FriendStatus.Playing, presenceEvent.ServerName);
                break;
            case FriendPresenceEventKind.FriendOffline:
                if (presenceEvent.FriendId is not { } offline)
                    return;
                _statuses.TryRemove(offline, out _);
                _servers.TryRemove(offline, out _);
                break;
            // Unknown kinds return early, so listeners hear only of applied updates.
            default:
                return;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void SetServer(Guid friendId, FriendStatus status, string? serverName)
    {
        // Playing with " eu-1 " stores "eu-1"; Playing with a blank name, or any other status,
        // removes the entry.
        if (status == FriendStatus.Playing && !string.IsNullOrWhiteSpace(serverName))
            _servers[friendId] = serverName.Trim();
        else
            _servers.TryRemove(friendId, out _);
    }

    public void Dispose()
    {
        // Handlers are detached before cancelling, so no new evaluations are triggered; the loop
        // task itself is not awaited.
        _presence.PresenceEventReceived -= OnPresenceEvent;
        _accounts.AccountChanged -= OnAccountChanged;
        _accounts.SessionChanged -= OnAccountChanged;
        _stop.Cancel();
        _stop.Dispose();
    }
}
