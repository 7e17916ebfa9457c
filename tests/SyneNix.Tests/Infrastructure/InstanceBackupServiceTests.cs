/*
 * Tests InstanceBackupService on a freshly created instance that holds one world save and an
 * options file. It makes a manual backup and checks that the backup is stored under the service's
 * own backup directory, outside the instance folder. It then deletes the world file, restores the
 * backup, and checks that the world comes back and the backup list gains a before-restore entry.
 */
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Services.Instances;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Tests.Infrastructure;

public sealed class InstanceBackupServiceTests
{
    [Fact]
    public async Task ARestoreBringsBackADeletedWorldFileAndKeepsThePreviousState()
    {
        CancellationToken none = CancellationToken.None;
        AppPaths paths = TestDataRoot.NewPaths();
        GameInstanceProfile build = await new JsonInstanceManagerService(paths).CreateAsync(new CreateInstanceRequest(
            "Выживание", "1.20.1", "vanilla", null, new InstanceRuntimeSettings(), []), none);
        string directory = build.Instance.Directory;
        string level = Path.Combine(directory, "saves", "Мир", "level.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(level)!);
        await File.WriteAllTextAsync(level, "мир", none);
        await File.WriteAllTextAsync(Path.Combine(directory, "options.txt"), "fov:70", none);
        var backups = new InstanceBackupService(paths);

        InstanceBackup? backup = await backups.CreateAsync(build.Instance.Id, directory, "manual", null, none);
        Assert.NotNull(backup);
        Assert.StartsWith(backups.GetBackupDirectory(build.Instance.Id), backup.Path);
        Assert.False(backup.Path.StartsWith(directory, StringComparison.Ordinal));
        // A second CreateAsync with a one-hour window is expected to return the existing backup's
        // path rather than a new one.
        Assert.Equal(backup.Path, (await backups.CreateAsync(build.Instance.Id, directory, "mods", TimeSpan.FromHours(1), none))!.Path);

        File.Delete(level);
        // RestoreAsync returns the names of the world folders under saves, here just Мир.
        IReadOnlyList<string> worlds = await backups.RestoreAsync(build.Instance.Id, directory, backup, none);

        Assert.Equal(["Мир"], worlds);
        Assert.Equal("мир", await File.ReadAllTextAsync(level, none));
        IReadOnlyList<InstanceBackup> listed = await backups.ListAsync(build.Instance.Id, none);
        // Restore keeps the state it replaced as a before-restore backup, listed ahead of the
        // manual one.
        Assert.Equal(["before-restore", "manual"], listed.Select(item => item.Reason));
    }
}
