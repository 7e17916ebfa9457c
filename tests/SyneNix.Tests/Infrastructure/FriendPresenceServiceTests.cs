/*
 * Tests WebSocketFriendPresenceService between two signed-in accounts on the shared StandIn back
 * end. The accounts first become friends through HttpSocialService, and each then opens a presence
 * connection. Events from the first account's connection are queued in a channel so the test can
 * await them in order. It checks that the first event carries a snapshot that lists the friend. It
 * also checks that once the friend publishes a Playing state, the first account gets a
 * FriendPlaying event naming the server.
 */
using System.Threading.Channels;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Models.Friends;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.External.CalbeTiaFriends;

namespace SyneNix.Tests.Infrastructure;

/// <summary>Befriends steve and alex on the shared stand-in, so it runs apart from the other tests that do.</summary>
[Collection(nameof(FriendPresenceRunsAlone))]
public sealed class FriendPresenceServiceTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task AFriendGetsTheSnapshotAndThenSeesTheOtherStartAGame()
    {
        (MemorySettings steveSettings, FixedToken steveToken, Guid steveId) = await SignInAsync("steve", "steve-pass");
        (MemorySettings alexSettings, FixedToken alexToken, Guid alexId) = await SignInAsync("alex", "alex-pass");
        HttpSocialService alexSocial = new(Http, alexSettings, alexToken);
        // The request goes out by display name and is accepted by the sender's account id, after
        // which the two accounts are friends.
        await new HttpSocialService(Http, steveSettings, steveToken).SendRequestAsync("Alex", None);
        await alexSocial.AcceptRequestAsync(steveId, None);

        await using WebSocketFriendPresenceService steve = new(steveSettings, steveToken);
        // Only the publishing side turns on ShareServerWithFriends, and the test then expects its
        // server name to reach the friend.
        await using WebSocketFriendPresenceService alex = new(new MemorySettings(standIn.Settings with { ShareServerWithFriends = true }), alexToken);
        Channel<FriendPresenceEvent> received = Channel.CreateUnbounded<FriendPresenceEvent>();
        // The handler writes into an unbounded channel, so TryWrite succeeds and no event is lost
        // while the test is waiting for a different one.
        steve.PresenceEventReceived += (_, presenceEvent) => received.Writer.TryWrite(presenceEvent);
        try
        {
            await steve.StartAsync(None);
            FriendPresenceEvent snapshot = await NextAsync(received, FriendPresenceEventKind.Snapshot);
            Assert.Contains(snapshot.Snapshot!, entry => entry.FriendId == alexId && entry.DisplayName == "Alex");

            await alex.StartAsync(None);
            await alex.PublishAsync(new FriendPresenceState(FriendStatus.Playing, "play.stand-in.invalid", null, DateTimeOffset.UtcNow), None);
            FriendPresenceEvent playing = await NextAsync(received, FriendPresenceEventKind.FriendPlaying);

            Assert.Equal((alexId, "play.stand-in.invalid"), (playing.FriendId, playing.ServerName));
            Assert.True(steve.IsConnected);
        }
        finally
        {
            // The friendship is removed even when an assertion fails, so later runs against the
            // shared back end do not start out already befriended.
            await alexSocial.RemoveAsync(steveId, None);
        }
    }

    /// <summary>
    /// Skips events of other kinds until one of the wanted kind arrives. The 15-second timeout
    /// cancels ReadAsync, so a missing event fails the test with OperationCanceledException instead
    /// of hanging.
    /// </summary>
    private static async Task<FriendPresenceEvent> NextAsync(Channel<FriendPresenceEvent> received, FriendPresenceEventKind kind)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
        while (true)
        {
            FriendPresenceEvent presenceEvent = await received.Reader.ReadAsync(timeout.Token);
            if (presenceEvent.Kind == kind)
            {
                return presenceEvent;
            }
        }
    }

    /// <summary>
    /// Signs in with a separate settings copy and returns the access token wrapped in FixedToken
    /// along with the account id, which the friend calls need.
    /// </summary>
    private async Task<(MemorySettings Settings, FixedToken Token, Guid Id)> SignInAsync(string login, string password)
    {
        MemorySettings settings = new(standIn.Settings);
        AuthResult result = await new SettingsFtApiClient(Http, settings).LoginAsync(login, password, None);
        return (settings, new FixedToken(result.Session!.AccessToken), result.Session.AccountId);
    }
}

[CollectionDefinition(nameof(FriendPresenceRunsAlone), DisableParallelization = true)]
public sealed class FriendPresenceRunsAlone;
