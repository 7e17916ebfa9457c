using System.Net;
using System.Net.Sockets;
using SyneNix.Core.Auth;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Models.Launcher;
using SyneNix.Core.Models.Social;
using SyneNix.Infrastructure.Persistence.Accounts;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.External.CalbeTiaFriends;
using SyneNix.Infrastructure.Services.External.CalbeTiaLauncher;
using SyneNix.Infrastructure.Services.Minecraft.Versions;

[assembly: AssemblyFixture(typeof(SyneNix.Tests.StandIn))]

namespace SyneNix.Tests.Stubs;

/// <summary>The launcher's own clients against the stand-in back end.</summary>
public sealed class StandInClientsTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// One HttpClient is shared by the tests in this class; the no-answer test builds its own so
    /// that it can set a one-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task ASeededAccountSignsInAndAWrongPasswordIsRefused()
    {
        var paths = TestDataRoot.NewPaths();
        // The provider persists accounts into this test's own paths, so the store check below sees
        // only this test's sign-in.
        FtAuthProvider provider = new(new SettingsFtApiClient(Http, new MemorySettings(standIn.Settings)), new JsonAccountStore(paths));

        AuthResult signedIn = await provider.AuthenticateAsync(new AuthRequest(AuthProviderKind.CalbeTia, "steve", "steve-pass"), None);
        AuthResult refused = await provider.AuthenticateAsync(new AuthRequest(AuthProviderKind.CalbeTia, "steve", "wrong"), None);

        Assert.True(signedIn.IsAuthenticated);
        Assert.Equal(("Steve", Guid.Parse("0b7e2f1a-5a51-4c1e-9a57-1d2c3b4a5f60")), (signedIn.Session!.DisplayName, signedIn.Session.AccountId));
        // A second store over the same paths shows that the account reached disk, and that the
        // refused attempt left exactly one.
        Assert.Equal("Steve", Assert.Single(await new JsonAccountStore(paths).GetAccountsAsync(None)).DisplayName);
        Assert.False(refused.IsAuthenticated);
        Assert.Equal("FT_AUTH_INVALID_CREDENTIALS", refused.ErrorCode);
    }

    [Fact]
    public async Task AFriendRequestIsSeenAndAcceptedByTheOtherPlayer()
    {
        HttpSocialService steve = await SocialAsAsync("steve", "steve-pass");
        HttpSocialService alex = await SocialAsAsync("alex", "alex-pass");

        // Sending by display name returns the name the request went to.
        Assert.Equal("Alex", await steve.SendRequestAsync("Alex", None));
        // On Alex's side, the request shows as incoming and carries Steve's player id, which the
        // accept, message read and removal below reuse.
        SocialFriendRequest request = Assert.Single(await alex.GetRequestsAsync(None), item => item.DisplayName == "Steve");
        Assert.Equal(FriendRequestDirection.Incoming, request.Direction);
        await alex.AcceptRequestAsync(request.PlayerId, None);

        Assert.Contains(await steve.GetFriendsAsync(None), friend => friend.DisplayName == "Alex");
        // Steve takes Alex's id from his own friend list; the Cyrillic body checks that non-ASCII
        // text survives the round trip.
        SocialChatMessage sent = await steve.SendMessageAsync((await steve.GetFriendsAsync(None)).First(friend => friend.DisplayName == "Alex").PlayerId, "привет", None);
        Assert.Contains(await alex.GetMessagesAsync(request.PlayerId, null, None), message => message.Id == sent.Id && message.Body == "привет");

        // Alex removing Steve must also drop Alex from Steve's list.
        await alex.RemoveAsync(request.PlayerId, None);
        Assert.DoesNotContain(await steve.GetFriendsAsync(None), friend => friend.DisplayName == "Alex");
    }

    [Fact]
    public async Task AFriendsRequestThatGetsNoAnswerFailsAsNoConnection()
    {
        using TcpListener silent = new(IPAddress.Loopback, 0);
        silent.Start();
        // Port 0 lets the OS pick a free port; nothing ever reads from or replies on the listener,
        // so the request waits until the one-second timeout.
        MemorySettings settings = new(standIn.Settings with { FtApiBaseUrl = "http://" + silent.LocalEndpoint });
        // A fixed token is enough here, because no real server is reached.
        HttpSocialService social = new(new HttpClient { Timeout = TimeSpan.FromSeconds(1) }, settings, new FixedToken("token"));

        SocialException error = await Assert.ThrowsAsync<SocialException>(() => social.GetFriendsAsync(None));

        // The timeout is expected to surface as a SocialException with the code network.
        Assert.Equal("network", error.Code);
    }

    [Fact]
    public async Task TheLauncherManifestAndItsKeysAreServed()
    {
        HttpLauncherManifestService manifests = new(Http, new MemorySettings(standIn.Settings));

        LauncherManifest manifest = (await manifests.GetPublicManifestAsync(None))!;
        IReadOnlyList<LauncherManifestKey> keys = await manifests.GetManifestKeysAsync(None);

        Assert.NotEmpty(manifest.Servers);
        Assert.False(string.IsNullOrEmpty(manifest.SignedPayloadJson));
        // The signature is expected to begin with a key id and a colon, and that id must be among
        // the served keys.
        Assert.Contains(keys, key => manifest.Signature.StartsWith(key.KeyId + ":", StringComparison.Ordinal));
    }

    [Fact]
    public async Task TheReleaseIsListedFromTheMirror()
    {
        MojangGameVersionService versions = new(Http, new MemorySettings(standIn.Settings), TestDataRoot.NewPaths());

        IReadOnlyList<GameVersion> listed = await versions.GetAvailableVersionsAsync(None);

        Assert.Contains(listed, version => version.Id == "1.20.1" && version.Type == "release");
    }

    /// <summary>
    /// Logs in directly through the API client and wraps the access token, so the social service
    /// acts as that player; Session is dereferenced unchecked, so a failed login throws here.
    /// </summary>
    private async Task<HttpSocialService> SocialAsAsync(string login, string password)
    {
        MemorySettings settings = new(standIn.Settings);
        AuthResult result = await new SettingsFtApiClient(Http, settings).LoginAsync(login, password, None);
        return new HttpSocialService(Http, settings, new FixedToken(result.Session!.AccessToken));
    }
}
