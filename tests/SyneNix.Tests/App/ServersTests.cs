/*
 * Tests the servers page over the catalogue from the standIn fixture. The popular tab loads, and a
 * search narrows it to one entry that the view renders. Toggling a favourite writes its id to the
 * JSON store under the world's paths. Connecting to a server the account has no access to shows
 * the refusal and clears the connecting state. PopularAsync switches to the popular tab, loads it
 * and runs pending UI jobs before copying its items.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SyneNix.App.ViewModels.Components.Servers;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.Views.Custom.Main;
using SyneNix.Infrastructure.Persistence.Servers;

namespace SyneNix.Tests.App;

/// <summary>The servers page over the stand-in's catalogue: browsing, searching, favourites and connecting.</summary>
public sealed class ServersTests(StandIn standIn)
{
    [AvaloniaFact]
    public async Task TheServersPageLoadsTheCatalogueAndASearchNarrowsIt()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        ServersViewModel servers = world.Get<ServersViewModel>();
        ServersView view = new() { DataContext = servers };
        new Window { Content = view, Width = 1400, Height = 900 }.Show();

        IReadOnlyList<ServerCatalogItemViewModel> all = await PopularAsync(servers);
        await servers.SearchAsync("creative");
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("CalbeTia Survival", all.Select(server => server.Name));
        Assert.Equal(["CalbeTia Creative"], servers.SelectedTab!.Items.Select(server => server.Name));
        // Checks the rendered view as well, by finding the name among the view's TextBlocks.
        Assert.Contains("CalbeTia Creative", view.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));
    }

    [AvaloniaFact]
    public async Task AFavouriteServerStaysAFavourite()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        ServerCatalogItemViewModel creative = (await PopularAsync(world.Get<ServersViewModel>())).Single(server => server.Name == "CalbeTia Creative");

        await creative.ToggleFavoriteCommand.ExecuteAsync(null);

        // A new store reads what was saved, so the favourite must have been persisted, and it must
        // be the only favourite id.
        Assert.Equal([creative.Id], await new JsonFavoriteServerStore(world.Paths).GetFavoriteServerIdsAsync(CancellationToken.None));
    }

    [AvaloniaFact]
    public async Task ConnectingWithoutAccessShowsTheRefusal()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn, "alex");
        ServerCatalogItemViewModel invited = (await PopularAsync(world.Get<ServersViewModel>())).Single(server => server.Name == "CalbeTia Event");

        await invited.ConnectCommand.ExecuteAsync(null);

        // The message must match exactly, and IsConnecting must be back to false once the attempt
        // ends.
        Assert.Equal("Access is not granted by the launcher manifest.", invited.ConnectionErrorMessage);
        Assert.False(invited.IsConnecting);
    }

    private static async Task<IReadOnlyList<ServerCatalogItemViewModel>> PopularAsync(ServersViewModel servers)
    {
        servers.ShowPopularServersCommand.Execute(null);
        await servers.SelectedTab!.EnsureLoadedAsync();
        Dispatcher.UIThread.RunJobs();
        return servers.SelectedTab.Items.ToArray();
    }
}
