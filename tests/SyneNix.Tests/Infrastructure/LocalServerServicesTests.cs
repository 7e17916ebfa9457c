/*
 * Exercises the local server services against real files and, in the first test, a real server
 * process. That test fetches the version list, installs the official server jar for the first
 * listed release, and accepts the EULA. It then starts the server with the machine's Java, sends a
 * console command and waits for its echo, and stops it gracefully. A finally block kills the
 * process whatever happens. The second test backs up a server folder, deletes a world file and
 * restores it. Restoring into any folder other than that server's own is expected to throw, and
 * the restore leaves its own backup behind.
 */
using SyneNix.Core.Models.Servers;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Servers;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Minecraft.Servers;
using SyneNix.Infrastructure.Services.Minecraft.Versions;

namespace SyneNix.Tests.Infrastructure;

public sealed class LocalServerServicesTests(StandIn standIn)
{
    private static readonly HttpClient Http = new();

    [Fact]
    public async Task TheStandInServerInstallsStartsAnswersAndStopsOnRequest()
    {
        // A single 15-second budget covers every step, including the UntilAsync polling loops,
        // which have no limit of their own.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        CancellationToken token = timeout.Token;
        AppPaths paths = TestDataRoot.NewPaths();
        MojangGameVersionService versions = new(Http, new MemorySettings(standIn.Settings), paths);
        // Takes the first entry typed "release" in the order the service returns them.
        string release = (await versions.GetAvailableVersionsAsync(token)).First(version => version.Type == "release").Id;
        LocalServerProcessService servers = new(paths, new OfficialServerJarProviderService(Http, versions), new MachineJava());
        // The profile is passed with Guid.Empty, and every later call uses the Id from the
        // returned profile.
        LocalServerProfile profile = await servers.CreateProfileAsync(new LocalServerProfile(
            Guid.Empty, "Тестовый", LocalServerKind.Vanilla, release, string.Empty, Path.Combine(paths.ServerDirectory, "test"),
            string.Empty, 25565, 4, 256, false, LocalServerState.Stopped), token);

        // The EULA is accepted before installing and starting.
        await servers.AcceptEulaAsync(profile.Id, token);
        await servers.InstallAsync(profile.Id, new Progress<double>(), token);
        try
        {
            await servers.StartAsync(profile.Id, token);
            // Polls until the single stored profile reports Running.
            await UntilAsync(async () => (await servers.GetProfilesAsync(token)).Single().State == LocalServerState.Running, token);
            await servers.SendCommandAsync(profile.Id, "/say hello", token);
            // Success is shown by the server's own console echoing the say command as "[Server]
            // hello".
            await UntilAsync(async () => (await servers.GetConsoleAsync(profile.Id, token)).Any(line => line.Message == "[Server] hello"), token);

            // A graceful stop has up to 10 seconds and must report true, after which the profile
            // must read Stopped.
            Assert.True(await servers.TryStopGracefullyAsync(profile.Id, TimeSpan.FromSeconds(10), token));
            Assert.Equal(LocalServerState.Stopped, (await servers.GetProfilesAsync(token)).Single().State);
            // The written server.properties must carry the profile's port, 25565.
            Assert.Contains(await servers.GetPropertiesAsync(profile.Id, token), property => property is { Key: "server-port", Value: "25565" });
        }
        finally
        {
            // Uses CancellationToken.None so the kill still runs after the 15-second token has
            // fired.
            await servers.KillAsync(profile.Id, CancellationToken.None);
        }
    }

    [Fact]
    public async Task AServerWorldCopyComesBackOnlyIntoThatServersFolder()
    {
        CancellationToken none = CancellationToken.None;
        AppPaths paths = TestDataRoot.NewPaths();
        string directory = Path.Combine(paths.ServerDirectory, "survival");
        string level = Path.Combine(directory, "world", "level.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(level)!);
        await File.WriteAllTextAsync(level, "мир", none);
        await File.WriteAllTextAsync(Path.Combine(directory, "server.properties"), "motd=A\n", none);
        Guid id = Guid.NewGuid();
        // The profile list is written straight to LocalServersFile, so the backup service finds
        // server id with that folder without going through any create call.
        await JsonFileStore.WriteAsync(paths.LocalServersFile, new List<LocalServerProfile>
        {
            new(id, "Выживание", LocalServerKind.Vanilla, "1.20.1", string.Empty, directory, string.Empty, 25565, 4, 1024, false,
                LocalServerState.Stopped),
        }, none);
        LocalServerBackupService backups = new(paths);

        InstanceBackup? backup = await backups.CreateAsync(id, directory, "manual", none);
        Assert.NotNull(backup);
        // The world file is deleted after the backup so the restore has something to bring back.
        File.Delete(level);
        // Restoring into ServerDirectory, the parent of all server folders, must throw even though
        // it contains the right folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => backups.RestoreAsync(id, paths.ServerDirectory, backup, none));
        IReadOnlyList<string> worlds = await backups.RestoreAsync(id, directory, backup, none);

        // The restore returns the names of the world folders it put back, here just "world".
        Assert.Equal(["world"], worlds);
        Assert.Equal("мир", await File.ReadAllTextAsync(level, none));
        // After the restore, the list holds a "beforerestore" backup ahead of the "manual" one.
        Assert.Equal(["beforerestore", "manual"], backups.List(id).Select(item => item.Reason));
    }

    /// <summary>
    /// Checks the condition, then waits 50 ms and tries again. Only the token ends a condition that
    /// never holds, because Task.Delay throws once it is cancelled.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> condition, CancellationToken cancellationToken)
    {
        while (!await condition())
            await Task.Delay(50, cancellationToken);
    }

    /// <summary>The machine's Java and no auth agent: the real preparer stops at the missing Loki agent here.</summary>
    private sealed class MachineJava : IServerLaunchPreparer
    {
        /// <summary>
        /// Returns JAVA_HOME/bin/java, or java.exe on Windows, when that file exists. Otherwise it
        /// returns the bare name "java", which the process start resolves from PATH.
        /// </summary>
        public Task<ServerLaunchPreparation> PrepareAsync(string minecraftVersion, IProgress<ServerConnectProgress>? progress,
            CancellationToken cancellationToken)
        {
            string? home = Environment.GetEnvironmentVariable("JAVA_HOME");
            string java = Path.Combine(home ?? string.Empty, "bin", OperatingSystem.IsWindows() ? "java.exe" : "java");
            return Task.FromResult(new ServerLaunchPreparation(string.IsNullOrEmpty(home) || !File.Exists(java) ? "java" : java, null, null));
        }
    }
}
