/*
 * Drives the local servers page view model through its commands, in a world that AppWorld builds
 * from the standIn fixture. Creation is refused until the EULA is accepted; it then places the
 * server under the data root with eula.txt and a jar. Starting the server surfaces a preparation
 * error, and a world backup restores an overwritten file. PageAsync must run first because it
 * activates the page; CreateAsync then fills in the wizard and expects exactly one server.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.Views.Custom.Main;

namespace SyneNix.Tests.App;

/// <summary>The local servers page: the wizard, starting and the world backups, with the stand-in's server.</summary>
public sealed class LocalServersTests(StandIn standIn)
{
    [AvaloniaFact]
    public async Task TheWizardWantsTheEulaAndThenCreatesAndInstallsTheServerUnderTheDataRoot()
    {
        (AppWorld world, LocalServersViewModel page) = await PageAsync();
        // The view is shown in a window so its bindings are live while the commands run.
        LocalServersView view = new() { DataContext = page };
        new Window { Content = view, Width = 1400, Height = 900 }.Show();
        page.NewServerName = "Мой сервер";

        await page.CreateCommand.ExecuteAsync(null);
        // With EulaAccepted still false, the command only sets an error and creates no server.
        Assert.Equal("Чтобы создать сервер Minecraft, примите EULA.", page.ErrorMessage);
        Assert.Empty(page.Servers);

        LocalServerItemViewModel server = await CreateAsync(page);

        Assert.Equal("Мой сервер", server.Name);
        // Appending the separator checks that the working directory is inside ServerDirectory, not
        // a sibling whose name merely starts the same way.
        Assert.StartsWith(world.Paths.ServerDirectory + Path.DirectorySeparatorChar, server.Profile.WorkingDirectory);
        Assert.True(File.Exists(Path.Combine(server.Profile.WorkingDirectory, "eula.txt")));
        Assert.NotEmpty(Directory.GetFiles(server.Profile.WorkingDirectory, "*.jar"));
    }

    [AvaloniaFact]
    public async Task StartingShowsWhyTheServerCouldNotBePrepared()
    {
        (_, LocalServersViewModel page) = await PageAsync();
        await CreateAsync(page);

        await page.StartCommand.ExecuteAsync(null);

        // Only the start of the message is checked, together with the selected server not being
        // left in the running state.
        Assert.StartsWith("Не удалось подготовить Loki", page.ErrorMessage);
        Assert.False(page.Selected!.IsRunning);
    }

    [AvaloniaFact]
    public async Task ABackupOfTheWorldBringsBackAChangedFile()
    {
        (AppWorld world, LocalServersViewModel page) = await PageAsync();
        LocalServerItemViewModel server = await CreateAsync(page);
        string level = Path.Combine(server.Profile.WorkingDirectory, "world", "level.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(level)!);
        await File.WriteAllTextAsync(level, "до");

        // The backup is taken while level.dat still holds the first text, so restoring it must
        // bring that text back after the overwrite below.
        await page.CreateBackupCommand.ExecuteAsync(null);
        await File.WriteAllTextAsync(level, "после");
        // The restore asks for confirmation, and the dialog is acknowledged here.
        await world.ConfirmingAsync(() => page.Backups.Single().RestoreCommand.ExecuteAsync(null), dialog => dialog.Acknowledged = true);

        Assert.Equal("до", await File.ReadAllTextAsync(level));
    }

    private async Task<(AppWorld World, LocalServersViewModel Page)> PageAsync()
    {
        AppWorld world = await AppWorld.CreateAsync(standIn);
        LocalServersViewModel page = world.Get<LocalServersViewModel>();
        await page.ActivateAsync(CancellationToken.None);
        return (world, page);
    }

    /// <summary>The wizard filled in: a name, the newest version, the EULA ticked.</summary>
    private static async Task<LocalServerItemViewModel> CreateAsync(LocalServersViewModel page)
    {
        // Keeps a name the test has already set, as in the wizard test, and otherwise uses a
        // default name.
        page.NewServerName = page.NewServerName is { Length: > 0 } name ? name : "Сервер";
        page.EulaAccepted = true;
        await page.CreateCommand.ExecuteAsync(null);
        Assert.Null(page.ErrorMessage);
        return page.Servers.Single();
    }
}
