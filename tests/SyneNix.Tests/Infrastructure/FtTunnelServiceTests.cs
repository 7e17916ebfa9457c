/*
 * Tests FtTunnelService for the signed-in account. Creating a tunnel fails while the
 * EnableFtTunnel setting is off; once the setting is saved as on, a tunnel can be created, read
 * back and stopped. The same MemorySettings object is given to the service and then changed, so
 * the service picks up the new value on its next call.
 */
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Models.Tunnel;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.External.CalbeTiaTunnel;

namespace SyneNix.Tests.Infrastructure;

public sealed class FtTunnelServiceTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task ATunnelIsRefusedWhileSwitchedOffAndOpenedReadAndStoppedWhileOn()
    {
        MemorySettings settings = new(standIn.Settings);
        AuthResult signedIn = await new SettingsFtApiClient(Http, settings).LoginAsync("steve", "steve-pass", None);
        string token = signedIn.Session!.AccessToken;
        FtTunnelService tunnels = new(Http, settings, new FixedToken(token));
        // The request asks for a one-hour lifetime, which the expiry check below tolerates by a
        // minute either way.
        TunnelRequest request = new("127.0.0.1", 25565, "steve", token, TimeSpan.FromHours(1));

        // With tunnels switched off, creation throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tunnels.CreateAsync(request, None));

        await settings.SaveAsync(standIn.Settings with { EnableFtTunnel = true }, None);
        TunnelSession created = await tunnels.CreateAsync(request, None);
        TunnelSession? read = await tunnels.GetAsync(created.Id, None);
        await tunnels.StopAsync(created.Id, None);
        TunnelSession? stopped = await tunnels.GetAsync(created.Id, None);

        Assert.Equal(TunnelState.Running, created.State);
        Assert.Equal($"steve.tunnel.stand-in.invalid:{created.PublicPort}", created.PublicAddress);
        // ExpiresAtUtc must fall 59 to 61 minutes from now, which covers the one-hour request plus
        // clock slack.
        Assert.InRange(created.ExpiresAtUtc, DateTimeOffset.UtcNow.AddMinutes(59), DateTimeOffset.UtcNow.AddMinutes(61));
        Assert.Equal((created.PublicAddress, TunnelState.Running), (read!.PublicAddress, read.State));
        // A stopped tunnel is still found by id, now in the Stopped state.
        Assert.Equal(TunnelState.Stopped, stopped!.State);
        // An unknown id gives null rather than an exception.
        Assert.Null(await tunnels.GetAsync(Guid.NewGuid(), None));
    }
}
