/*
 * Exercises the mods page against the projects served by the standIn fixture. One test loads the
 * popular tab and narrows it with a search, checking the result down to the rendered TextBlocks.
 * Another installs a mod into a build and then runs the dependency resolver as a launch would. A
 * third imports an .mrpack file through to the build it creates. After each awaited load, pending
 * UI-thread jobs are run with Dispatcher.UIThread.RunJobs, so Items and the view are up to date
 * before they are read.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SyneNix.App.Services.Mods;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Components.Mods;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.Views.Custom.Main;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Mods;

namespace SyneNix.Tests.App;

/// <summary>The mods page over the Modrinth stand-in: browsing, adding to a build, importing a pack.</summary>
public sealed class ModsTests(StandIn standIn)
{
    [AvaloniaFact]
    public async Task TheModsPageShowsTheStandInsProjectsAndASearchNarrowsThem()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        ModsViewModel mods = world.Get<ModsViewModel>();
        ModsView view = new() { DataContext = mods };
        new Window { Content = view, Width = 1400, Height = 900 }.Show();

        IReadOnlyList<ModCardViewModel> all = await PopularModsAsync(mods);
        await mods.SearchAsync("swift");
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("Stub Core", all.Select(mod => mod.Name));
        Assert.Equal(["Swift Render"], mods.SelectedTab!.Items.Select(mod => mod.Name));
        // Checks the rendered view as well as the view model, by finding the name among the view's
        // TextBlocks.
        Assert.Contains("Swift Render", view.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));
    }

    [AvaloniaFact]
    public async Task AModAddedToABuildBringsItsRequiredDependencyIntoTheModsFolder()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        GameInstanceProfile build = await world.CreateBuildAsync("С модами", "fabric");
        // Begins an edit session for the build, so that the install command below adds the mod to
        // this build.
        world.Get<ModsEditSession>().Begin(build.Instance.Id);
        ModsViewModel mods = world.Get<ModsViewModel>();
        await mods.ActivateAsync(CancellationToken.None);

        ModCardViewModel swift = (await PopularModsAsync(mods)).Single(mod => mod.Name == "Swift Render");
        await swift.InstallCommand.ExecuteAsync(null);
        // The launch's "mods" stage: the build's mods with their required dependencies into its mods folder.
        GameInstanceProfile saved = (await world.Get<IInstanceManagerService>().GetProfilesAsync(CancellationToken.None)).Single();
        // Reading the profile back from the instance manager means the entries come from what was
        // saved, not from the in-memory build.
        IReadOnlyList<BuildModEntry> entries = await world.Get<BuildModsService>().GetEntriesAsync(saved, CancellationToken.None);
        string folder = Path.Combine(build.Instance.Directory, "mods");
        await world.Get<IModDependencyResolverService>().InstallAsync(
            new ModDependencyResolveRequest("1.20.1", "fabric", folder, entries.Select(entry => entry.Entry).ToArray(), false, false),
            new Progress<double>(), CancellationToken.None);

        Assert.False(mods.IsActionStatusError, mods.ActionStatus);
        Assert.Equal(["Swift Render"], entries.Select(entry => entry.Entry.Name));
        // Two jars are expected, the chosen mod plus its required dependency (whose file name
        // starts with stub-core), while the build's entries still list only Swift Render.
        Assert.Equal(2, Directory.GetFiles(folder, "*.jar").Length);
        Assert.Contains(Directory.GetFiles(folder), file => Path.GetFileName(file).StartsWith("stub-core", StringComparison.OrdinalIgnoreCase));
    }

    [AvaloniaFact]
    public async Task AnImportedMrpackOpensItsPageAndMakesABuild()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        PackDetailsViewModel details = world.Get<PackDetailsViewModel>();
        // Registers the details page under the key pack, so that OpenDetailsCommand has a page to
        // open and activate.
        world.Get<ISidebarNavigationService>().Register("pack", ["Моды", "Сборка"], details.ActivateAsync);
        ModsViewModel mods = world.Get<ModsViewModel>();
        // The pack file is written under the world's data root before it is imported.
        string pack = await standIn.MrpackAsync(world.Paths.Root);

        await mods.ImportModpackAsync(pack);
        await mods.MyModpacksTab.EnsureLoadedAsync();
        Dispatcher.UIThread.RunJobs();
        await mods.MyModpacksTab.Items.Single().OpenDetailsCommand.ExecuteAsync(null);
        await world.ConfirmingAsync(() => details.CreateBuildCommand.ExecuteAsync(null));

        Assert.False(mods.IsImportError, mods.ImportStatusMessage);
        Assert.Equal(("Two Mods", 2), (details.Pack!.Name, details.Entries.Count));
        GameInstanceProfile build = (await world.Get<IInstanceManagerService>().GetProfilesAsync(CancellationToken.None)).Single();
        Assert.Equal(("Two Mods", "fabric"), (build.Instance.Name, build.Instance.Loader));
        // The new build is linked to the pack by the pack's id, as its only mod group.
        Assert.Equal([details.Pack.Id.ToString()], build.ModGroupIds);
    }

    /// <summary>
    /// Loads the currently selected tab, runs pending UI jobs, and returns a snapshot of its items.
    /// </summary>
    private static async Task<IReadOnlyList<ModCardViewModel>> PopularModsAsync(ModsViewModel mods)
    {
        await mods.SelectedTab!.EnsureLoadedAsync();
        Dispatcher.UIThread.RunJobs();
        return mods.SelectedTab.Items.ToArray();
    }
}
