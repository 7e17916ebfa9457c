/*
 * Shows the main page through the view registry in a headless window and drives it as a user
 * would. The tests navigate the sidebar by route, pin a build, click a mod card, search from the
 * header, and open the downloads and notification drawers. OpenAsync builds a fresh AppWorld, asks
 * the container for MainPageViewModel, lets IViewRegistry make its view and adds DiViewLocator so
 * page view models turn into views. After each change that updates the UI, the tests call
 * Dispatcher.UIThread.RunJobs or poll with AppWorld.UntilAsync before inspecting the visual tree.
 * The class runs in the SharedBuildRunsAlone collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SyneNix.App.Services.Di;
using SyneNix.App.Services.Instances;
using SyneNix.App.ViewModels.Components.Mods;
using SyneNix.App.ViewModels.Components.Sidebar;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.ViewModels.Pages;
using SyneNix.App.Views.Custom.Main;
using SyneNix.App.Views.Pages;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Services.Social;
using SyneNix.Presentation.Navigation;
using SyneNix.Tests.Infrastructure;

namespace SyneNix.Tests.App;

/// <summary>The main page: sidebar and top navigation, pins, header search and the activity drawers.</summary>
[Collection(nameof(SharedBuildRunsAlone))]
public sealed class ShellTests(StandIn standIn)
{
    /// <summary>
    /// Each tuple holds a route, the view that must show it and the breadcrumb count: 2 for
    /// top-level pages, 3 for detail pages such as build or mod.
    /// </summary>
    [AvaloniaFact]
    public async Task EachRouteShowsItsPageAndTheBreadcrumbsFollow()
    {
        (_, MainPageViewModel main, MainPage page) = await OpenAsync();
        (string Route, Type View, int Depth)[] routes =
        [
            ("builds", typeof(LibraryView), 2), ("build", typeof(BuildDetailsView), 3), ("pack", typeof(PackDetailsView), 3),
            ("servers", typeof(ServersView), 2), ("server", typeof(ServerDetailsView), 3), ("mods", typeof(ModsView), 2),
            ("mod", typeof(ModDetailsView), 3), ("profile", typeof(ProfileView), 2), ("friends", typeof(FriendsView), 2),
            ("friend", typeof(FriendDetailsView), 3), ("local-servers", typeof(LocalServersView), 2),
            ("settings", typeof(SettingsView), 2), ("play", typeof(PlayView), 2),
        ];

        foreach ((string route, Type view, int depth) in routes)
        {
            // NavigateAsync returns whether the route was accepted; the route is passed as the
            // assertion message so a failure names it.
            Assert.True(await main.Sidebar.NavigateAsync(route), route);
            Dispatcher.UIThread.RunJobs();

            // The view must be bound to the current page view model, which shows it was drawn for
            // this navigation and not left over from an earlier one.
            Assert.Contains(page.GetVisualDescendants(), shown => shown.GetType() == view && ((Control)shown).DataContext == main.CurrentPage);
            Assert.Equal(depth, main.Header.Breadcrumbs.Count);
            // The first breadcrumb is the home entry for every route; opening it after the loop
            // returns the sidebar to the play route.
            Assert.Equal("Главное", main.Header.Breadcrumbs[0].Title);
        }

        main.Header.Breadcrumbs[0].OpenCommand.Execute(null);
        Assert.Equal("play", main.Sidebar.SelectedRoute);
    }

    [AvaloniaFact]
    public async Task ABuildPinnedOnItsPageOpensFromTheSidebar()
    {
        (AppWorld world, MainPageViewModel main, MainPage page) = await OpenAsync();
        GameInstanceProfile build = await world.CreateBuildAsync("Закреплённая");
        // BuildPageRequest is set before navigating, so the build page opens this build on its
        // overview tab.
        world.Get<BuildPageRequest>().Set(build.Instance.Id, "overview");
        await main.Sidebar.NavigateAsync("build");
        // The pin is toggled on the details page, then the sidebar moves to play, so the build has
        // to be reopened from the pin.
        await ((BuildDetailsViewModel)main.CurrentPage!).TogglePinCommand.ExecuteAsync(null);
        await main.Sidebar.NavigateAsync("play");

        // A second sidebar section appears once a pin exists, and its single item is the pinned
        // build.
        await AppWorld.UntilAsync(() => main.Sidebar.Sections.Count == 2);
        SidebarItemViewModel pin = main.Sidebar.Sections[1].Items.Single();
        Dispatcher.UIThread.RunJobs();
        Button button = page.GetVisualDescendants().OfType<Button>().Single(button => button.DataContext == pin);
        // The button bound to the pin item runs its own command with its own parameter, as a click
        // would.
        button.Command!.Execute(button.CommandParameter);

        await AppWorld.UntilAsync(() => main.CurrentPage is BuildDetailsViewModel);
        BuildDetailsViewModel details = (BuildDetailsViewModel)main.CurrentPage!;
        Assert.Equal(build.Instance.Id, details.Item!.Id);
        // The last breadcrumb carries the build's name.
        Assert.Equal("Закреплённая", main.Header.Breadcrumbs[^1].Title);
    }

    [AvaloniaFact]
    public async Task AClickOnAModCardOpensTheModsPage()
    {
        (AppWorld world, MainPageViewModel main, MainPage page) = await OpenAsync();
        await main.Sidebar.NavigateAsync("mods");
        // The selected tab is loaded and the dispatcher run, so mod cards exist before the search
        // for a visible open button.
        await world.Get<ModsViewModel>().SelectedTab!.EnsureLoadedAsync();
        Dispatcher.UIThread.RunJobs();

        Button open = page.GetVisualDescendants().OfType<Button>().First(button => button.Name == "ModCardOpenButton" && button.IsEffectivelyVisible);
        Window window = (Window)TopLevel.GetTopLevel(page)!;
        // The button's centre is converted to window coordinates, and a real press and release go
        // through headless input, so hit-testing and the click handling are both exercised.
        Point centre = open.TranslatePoint(new Point(open.Bounds.Width / 2, open.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);

        await AppWorld.UntilAsync(() => main.CurrentPage is ModDetailsViewModel);
        // The opened mod must be the one on the clicked card.
        Assert.Equal(((ModCardViewModel)open.DataContext!).Name, ((ModDetailsViewModel)main.CurrentPage!).Mod!.Name);
    }

    [AvaloniaFact]
    public async Task TheHeaderSearchReachesTheServersAndModsPages()
    {
        (AppWorld world, MainPageViewModel main, _) = await OpenAsync();

        await main.Sidebar.NavigateAsync("servers");
        ServersViewModel servers = world.Get<ServersViewModel>();
        // The popular servers tab is selected before searching; the wait ends when that tab lists
        // exactly one server with the expected name.
        servers.ShowPopularServersCommand.Execute(null);
        main.Header.SearchText = "creative";
        await main.Header.SubmitSearchCommand.ExecuteAsync(null);
        await AppWorld.UntilAsync(() => servers.SelectedTab?.Items.Select(server => server.Name).SequenceEqual(["CalbeTia Creative"]) == true);

        await main.Sidebar.NavigateAsync("mods");
        main.Header.SearchText = "swift";
        await main.Header.SubmitSearchCommand.ExecuteAsync(null);
        ModsViewModel mods = world.Get<ModsViewModel>();
        await AppWorld.UntilAsync(() => mods.SelectedTab?.Items.Select(mod => mod.Name).SequenceEqual(["Swift Render"]) == true);
        // The header keeps the last search text after the mods search has run.
        Assert.Equal("swift", main.Header.SearchText);
    }

    [AvaloniaFact]
    public async Task ADownloadAndANotificationShowInTheDrawersAndClear()
    {
        // A second world signed in as alex sends a friend request to Steve, and the main world's
        // notification drawer is expected to show it.
        AppWorld alex = await AppWorld.CreateAsync(standIn, "alex");
        await alex.Get<ISocialService>().SendRequestAsync("Steve", CancellationToken.None);
        try
        {
            (AppWorld world, MainPageViewModel main, MainPage page) = await OpenAsync();
            await world.CreateBuildAsync("Ваниль");
            // Running the build's Play command gives the downloads drawer an entry named after the
            // build.
            await world.Play.ActivateInstancesAsync(CancellationToken.None);
            await world.Play.Instances.Single().PlayCommand.ExecuteAsync(null);

            await main.Header.OpenDownloadsCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            Assert.True(main.ActivityCenter.IsOpen);
            Assert.Contains(Texts(page), text => text == "Сборка «Ваниль»");
            // Clearing completed entries must leave the list empty, so the download has finished
            // by this point.
            await main.ActivityCenter.ClearCompletedCommand.ExecuteAsync(null);
            Assert.Empty(main.ActivityCenter.Downloads);

            await AppWorld.UntilAsync(() => main.Header.HasNotifications);
            // Opening the notifications drawer turns HasNotifications false.
            await main.Header.OpenNotificationsCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(Texts(page), text => text == "Alex хочет добавить вас в друзья.");
            Assert.False(main.Header.HasNotifications);
            // The clear runs inside world.ConfirmingAsync, and afterwards the notifications list
            // must be empty.
            await world.ConfirmingAsync(() => main.ActivityCenter.ClearNotificationsCommand.ExecuteAsync(null));
            Assert.Empty(main.ActivityCenter.Notifications);
        }
        finally
        {
            // Alex's outstanding requests are removed even when an assertion fails, so the request
            // does not reach later tests that use the same StandIn.
            foreach (var request in await alex.Get<ISocialService>().GetRequestsAsync(CancellationToken.None))
            {
                await alex.Get<ISocialService>().RemoveAsync(request.PlayerId, CancellationToken.None);
            }
        }
    }

    /// <summary>The main page as the program shows it: made by the view registry, pages drawn by the DI view locator.</summary>
    private async Task<(AppWorld World, MainPageViewModel Main, MainPage Page)> OpenAsync()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        MainPageViewModel main = world.Get<MainPageViewModel>();
        // IViewRegistry makes the view for the view model; the cast fails if that view is not a
        // MainPage.
        MainPage page = (MainPage)world.Get<IViewRegistry>().CreateView(main);
        Window window = new() { Content = page, Width = 1400, Height = 900 };
        // DiViewLocator in the window's data templates turns each page view model into its view.
        window.DataTemplates.Add(world.Get<DiViewLocator>());
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (world, main, page);
    }

    /// <summary>
    /// Only effectively visible text blocks count, so text in closed drawers or hidden panels is
    /// skipped; a null Text becomes an empty string.
    /// </summary>
    private static IEnumerable<string> Texts(Control root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text ?? string.Empty);
}
