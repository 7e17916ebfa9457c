/*
 * Exercises HttpCatalogService over a real HttpClient against the back end reached through
 * StandIn's settings, comparing what a signed-out caller and a signed-in account see. The test
 * signs in through SettingsFtApiClient to get an access token, then builds two catalog services
 * that differ only in the FixedToken they carry. It checks the server list and its game details,
 * text search with and without a kind filter, and home recommendations. It also checks that a
 * token the back end rejects surfaces as HttpRequestException.
 */
using SyneNix.Core.Models.Catalog;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.External.CalbeTiaCatalog;

namespace SyneNix.Tests.Infrastructure;

/// <summary>The CalbeTia catalog client against the stand-in back end.</summary>
public sealed class CatalogServiceTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task TheStandInsServersAreListedSearchedAndRecommended()
    {
        MemorySettings settings = new(standIn.Settings);
        // With a null token this service gives the signed-out view, which the assertions below
        // expect to lack the testing server.
        HttpCatalogService anonymous = new(Http, settings, new FixedToken(null));
        string steveToken = (await new SettingsFtApiClient(Http, settings).LoginAsync("steve", "steve-pass", None)).Session!.AccessToken;
        HttpCatalogService tester = new(Http, settings, new FixedToken(steveToken));

        IReadOnlyList<ServerEntry> servers = await anonymous.GetServersAsync(None);
        ServerEntry survival = Assert.Single(servers, server => server.Id == "calbetia-survival");
        Assert.Equal(("1.20.1", 12, 100, "127.0.0.1:25565", true), (survival.Version, survival.Online, survival.Slots, survival.Address, survival.IsOnline));
        Assert.Equal(("1.20.1", "vanilla"), (survival.Game!.MinecraftVersion, survival.Game.Loader));
        Assert.Equal("stub-config-pack", Assert.Single(survival.Game.Content).ContentKey);
        // The testing server is listed only for the signed-in account, so its absence here and its
        // presence in the next list together show that the token changes the result.
        Assert.DoesNotContain(servers, server => server.Id == "calbetia-testing");
        Assert.Contains(await tester.GetServersAsync(None), server => server.Id == "calbetia-testing");

        Assert.Equal("calbetia-creative", Assert.Single(await anonymous.SearchAsync("creative", null, None)).Id);
        IReadOnlyList<CatalogItem> named = await anonymous.SearchAsync("CalbeTia", null, None);
        Assert.Contains(named, item => item.Kind == CatalogItemKind.Server);
        // Filtering by Modpack narrows the same text search to the single config pack, while the
        // unfiltered search also returns servers.
        Assert.Equal("stub-config-pack", Assert.Single(await anonymous.SearchAsync("CalbeTia", CatalogItemKind.Modpack, None)).Id);

        Assert.Contains(await anonymous.GetHomeRecommendationsAsync(None), group => group.Items.Count > 0);
        // A token the back end does not accept is expected to fail the call with
        // HttpRequestException rather than return an empty list.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpCatalogService(Http, settings, new FixedToken("expired")).GetServersAsync(None));
    }
}
