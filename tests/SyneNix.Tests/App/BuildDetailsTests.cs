using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SyneNix.App.Services.Instances;
using SyneNix.App.Services.Mods;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.Views.Custom.Main;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Mods;

namespace SyneNix.Tests.App;

/// <summary>The page of one build: its facts and checks, backups, crash reports and export.</summary>
public sealed class BuildDetailsTests(StandIn standIn)
{
    [AvaloniaFact]
    public async Task TheDetailsPageShowsTheFactsAndChecksOfABuild()
    {
        (AppWorld world, BuildDetailsViewModel details, _) = await OpenAsync("Ваниль");
        BuildDetailsView view = new() { DataContext = details };
        new Window { Content = view, Width = 1400, Height = 900 }.Show();

        await details.CheckBuildCommand.ExecuteAsync(null);
        // RunJobs drains the dispatcher queue, so the check results reach the bindings before the
        // view's text is read.
        Dispatcher.UIThread.RunJobs();

        // A null Text becomes an empty string, so the Contains checks below never compare against
        // null.
        string[] texts = view.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text ?? string.Empty).ToArray();
        Assert.Contains(details.Facts, fact => fact.Value.Contains("1.20.1"));
        // Every fact must appear on screen, not only in the view model.
        Assert.All(details.Facts, fact => Assert.Contains(fact.Value, texts));
        Assert.NotEmpty(details.Checks);
        Assert.Contains(details.Checks[0].Title, texts);
        Assert.Contains(details.CheckSummary!, texts);

        // The page is one for every build: another build's page shows none of the first one's checks.
        GameInstanceProfile other = await world.CreateBuildAsync("Другая");
        // The page reads which build to show from this request when it activates, so setting it
        // and activating again reloads the same view model.
        world.Get<BuildPageRequest>().Set(other.Instance.Id, "overview");
        await details.ActivateAsync(CancellationToken.None);
        Assert.Equal("Другая", details.Item!.Name);
        Assert.Empty(details.Checks);
        Assert.Null(details.CheckSummary);
    }

    [AvaloniaFact]
    public async Task TheOptimisationSetFromTheStandInIsAddedToTheBuildAndRemovedAgain()
    {
        (AppWorld world, BuildDetailsViewModel details, GameInstanceProfile build) = await OpenAsync("Быстрая", "fabric");

        // The command asks for confirmation, so it runs inside ConfirmingAsync, which answers the
        // dialog.
        await world.ConfirmingAsync(() => details.OptimizeCommand.ExecuteAsync(null));
        // The world holds only this build. Its profile is read back from the manager to see the
        // mods as they were saved.
        GameInstanceProfile saved = (await world.Get<IInstanceManagerService>().GetProfilesAsync(CancellationToken.None)).Single();
        IReadOnlyList<BuildModEntry> added = await world.Get<BuildModsService>().GetEntriesAsync(saved, CancellationToken.None);

        // The names are sorted, so the check does not depend on the order in which the set is
        // added.
        Assert.Equal(["FerriteCore", "ImmediatelyFast", "Lithium", "ModernFix", "Sodium"], added.Select(entry => entry.Entry.Name).Order());
        // On failure the assert shows the page's own status text.
        Assert.True(details.HasOptimization, details.OptimizationStatus);
        await world.ConfirmingAsync(() => details.RemoveOptimizationCommand.ExecuteAsync(null));
        Assert.False(details.HasOptimization);
    }

    [AvaloniaFact]
    public async Task ABackupMadeFromThePageRestoresARemovedWorldFile()
    {
        (AppWorld world, BuildDetailsViewModel details, GameInstanceProfile build) = await OpenAsync("Выживание");
        string level = Path.Combine(build.Instance.Directory, "saves", "Мир", "level.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(level)!);
        await File.WriteAllTextAsync(level, "мир");

        await details.CreateBackupCommand.ExecuteAsync(null);
        // The file is deleted only after the backup, so only a restore can bring it back.
        File.Delete(level);
        await world.ConfirmingAsync(() => details.Backups.Single().RestoreCommand.ExecuteAsync(null));

        Assert.Equal("мир", await File.ReadAllTextAsync(level));
        Assert.StartsWith("Копия восстановлена", details.BackupStatus);
    }

    [AvaloniaFact]
    public async Task ACrashReportSentFromThePageGetsTheStandInsTicket()
    {
        (AppWorld world, BuildDetailsViewModel details, GameInstanceProfile build) = await OpenAsync("Сбой");
        Directory.CreateDirectory(Path.Combine(build.Instance.Directory, "logs"));
        await File.WriteAllTextAsync(Path.Combine(build.Instance.Directory, "logs", "latest.log"), "[main/ERROR]: Game crashed");

        // The second callback fills the dialog's text field before it is confirmed.
        await world.ConfirmingAsync(() => details.SendCrashReportCommand.ExecuteAsync(null), dialog => dialog.InputText = "вылетает при входе");

        Assert.Matches(@"обращение FT-\S+\.", details.CrashReportStatus);
    }

    [AvaloniaFact]
    public async Task AnExportedBuildImportsBackWithItsMods()
    {
        (AppWorld world, BuildDetailsViewModel details, GameInstanceProfile build) = await OpenAsync("С модами", "fabric");
        ModGroupEntry sodium = new("AANobbMI", ModSourceKind.Modrinth, LauncherContentType.Mod, "Sodium", "0.5.8", true, false);
        await world.Get<BuildModsService>().AddAsync(build, sodium, CancellationToken.None);
        // Activating again reloads the page, so it sees the mod that was added through the service
        // directly.
        await details.ActivateAsync(CancellationToken.None);
        string folder = Directory.CreateDirectory(Path.Combine(world.Paths.Root, "export")).FullName;

        Assert.True(await details.HasSomethingToExportAsync());
        await details.ExportToAsync(folder);
        // Single: the export folder starts empty, and the export must write exactly one file into
        // it.
        ModpackImportResult imported = await world.Get<IModBrowserService>().ImportModpackAsync(Directory.GetFiles(folder).Single(), CancellationToken.None);

        Assert.True(imported.Success, imported.Message);
        Assert.Equal(["Sodium"], imported.ImportedGroup!.Entries.Select(entry => entry.Name));
    }

    private async Task<(AppWorld World, BuildDetailsViewModel Details, GameInstanceProfile Build)> OpenAsync(string name, string loader = "vanilla")
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        GameInstanceProfile build = await world.CreateBuildAsync(name, loader);
        world.Get<BuildPageRequest>().Set(build.Instance.Id, "overview");
        BuildDetailsViewModel details = world.Get<BuildDetailsViewModel>();
        await details.ActivateAsync(CancellationToken.None);
        return (world, details, build);
    }
}
