/*
 * Exercises the file-backed stores, each on a fresh AppPaths root from TestDataRoot. Re-reading
 * through newly built store objects shows the data came from disk rather than memory. Instances
 * are created, listed and deleted with their folder, and InstanceRootGuard is checked against
 * escaping paths and folders that belong to another instance. An account and its session are read
 * back with the refresh token kept out of auth-sessions.json. A DownloadActivity's progress,
 * failure and completion are read from JsonDownloadQueueService.
 */
using SyneNix.Core.Auth;
using SyneNix.Core.Models.Auth;
using SyneNix.Core.Models.Downloads;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launching;
using SyneNix.Infrastructure.Persistence.Accounts;
using SyneNix.Infrastructure.Persistence.Downloads;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Secrets;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Downloads;

namespace SyneNix.Tests.Infrastructure;

public sealed class StoresTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task AnInstanceIsCreatedListedAndDeletedWithItsFolder()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        JsonInstanceManagerService instances = new(paths);

        GameInstanceProfile created = await instances.CreateAsync(new CreateInstanceRequest(
            "Выживание", "1.20.1", "fabric", null,
            new InstanceRuntimeSettings(null, null, 4096, null, null, null, null, null, null, null, null), []), None);

        // The folder lies under the instances directory, which is why the root status reads Owned.
        Assert.StartsWith(paths.InstancesDirectory, created.Instance.Directory);
        Assert.True(Directory.Exists(created.Instance.Directory));
        GameInstanceProfile listed = Assert.Single(await new JsonInstanceManagerService(paths).GetProfilesAsync(None));
        Assert.Equal(("Выживание", 4096), (listed.Instance.Name, listed.Runtime.MaxMemoryMb));
        Assert.Equal(InstanceRootStatus.Owned, await instances.GetRootStatusAsync(created.Instance.Id, None));

        // With deleteFiles true the folder goes too, not just the profile.
        await instances.DeleteAsync(created.Instance.Id, deleteFiles: true, None);

        Assert.Empty(await instances.GetProfilesAsync(None));
        Assert.False(Directory.Exists(created.Instance.Directory));
    }

    [Fact]
    public void TheGuardRefusesEscapingPathsAndFoldersOfAnotherInstance()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        // Reserves a folder for one new id. A different instance then claims it below.
        string mine = InstanceRootGuard.ReserveNewRoot(paths.InstancesDirectory, Guid.NewGuid());

        // Two parent steps would leave the root, so this throws. A plain relative path is joined
        // with platform separators.
        Assert.Throws<InvalidDataException>(() => InstanceRootGuard.SafeChildPath(mine, "../../settings.json"));
        Assert.Equal(Path.Combine(mine, "mods", "a.jar"), InstanceRootGuard.SafeChildPath(mine, "mods/a.jar"));

        // The instance has a fresh id but points at a folder reserved for another id, so it counts
        // as owned by another instance. Deletion refuses and the folder stays.
        GameInstance stranger = Instance(Guid.NewGuid(), mine);
        Assert.Equal(InstanceRootStatus.OwnedByAnotherInstance, InstanceRootGuard.Evaluate(paths.InstancesDirectory, stranger, [stranger]));
        Assert.Throws<InvalidOperationException>(() => InstanceRootGuard.DeleteOwnedRoot(paths.InstancesDirectory, stranger));
        Assert.True(Directory.Exists(mine));

        // A folder outside the instances directory is reported as such even when it is the
        // instance's own.
        GameInstance outside = Instance(Guid.NewGuid(), paths.Root);
        Assert.Equal(InstanceRootStatus.OutsideInstancesFolder, InstanceRootGuard.Evaluate(paths.InstancesDirectory, outside, [outside]));
    }

    [Fact]
    public async Task AnAccountAndItsSignInOutliveTheStores()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        Guid id = Guid.NewGuid();
        // The account and the session share one id; the session carries both access and refresh
        // tokens.
        await new JsonAccountStore(paths).SaveAccountAsync(
            new LauncherAccount(id, "Steve", AuthProviderKind.CalbeTia, "ft:steve", DateTimeOffset.UtcNow), None);
        await new JsonAuthSessionStore(paths, new FileSecretStore(paths)).SaveAsync(
            new UserSession(id, "Steve", AuthProviderKind.CalbeTia, "access", "refresh-1", DateTimeOffset.UtcNow.AddHours(1), []), None);

        LauncherAccount account = Assert.Single(await new JsonAccountStore(paths).GetAccountsAsync(None));
        JsonAuthSessionStore sessions = new(paths, new FileSecretStore(paths));
        Assert.Equal(("Steve", "ft:steve"), (account.DisplayName, account.ExternalSubject));
        Assert.Equal("Steve", (await sessions.LoadAsync(id, None))!.DisplayName);
        Assert.Equal("refresh-1", await sessions.ReadRefreshTokenAsync(id, None));
        // The refresh token is readable through the store but absent from the sessions file text.
        Assert.DoesNotContain("refresh-1", await File.ReadAllTextAsync(Path.Combine(paths.Root, "auth-sessions.json")));
    }

    [Fact]
    public async Task ADownloadActivityIsRecordedWithItsProgressAndEnd()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        JsonDownloadQueueService downloads = new(paths);
        // The activity is keyed "build:1". A second activity with the same key updates that item,
        // as the single item after completion shows.
        DownloadActivity activity = new(downloads, "build:1", "Сборка «A»", "Minecraft 1.20.1 · fabric", paths.InstancesDirectory);

        activity.Report(0.4, "Скачиваем библиотеки");
        // Failing keeps the last reported progress of 0.4 and stores the message.
        await activity.FailAsync("Нет связи");
        DownloadItem failed = Assert.Single(await downloads.GetItemsAsync(None));
        Assert.Equal((DownloadState.Failed, 0.4, "Нет связи"), (failed.State, failed.Progress, failed.ErrorMessage));

        await new DownloadActivity(downloads, "build:1", "Сборка «A»", "Minecraft 1.20.1 · fabric", paths.InstancesDirectory).CompleteAsync();
        DownloadItem done = Assert.Single(await new JsonDownloadQueueService(paths).GetItemsAsync(None));
        // Completion sets progress to 1.
        Assert.Equal((DownloadState.Completed, 1d), (done.State, done.Progress));
    }

    /// <summary>
    /// A vanilla GameInstance where only the id and folder vary.
    /// </summary>
    private static GameInstance Instance(Guid id, string directory) => new(id, "x", "1.20.1", "vanilla", directory, 0, null);
}
