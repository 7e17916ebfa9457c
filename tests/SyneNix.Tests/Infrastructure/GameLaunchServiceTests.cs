/*
 * Launches a tiny Java client from a hand-written version JSON through TrackedGameLaunchService
 * wrapping DefaultGameLaunchService. It checks exit codes, captured output, the running-game
 * registry and recorded play time. The version JSON adds --crash only when the quick-play
 * multiplayer feature is on, so the same instance runs cleanly once and crashes when a server
 * address is given. Java() finds a java executable from JAVA_HOME or PATH, and Collect gathers the
 * log lines from both launches into one list.
 */
using CalbeTia.Stub;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launching;
using SyneNix.Infrastructure.Launching;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Services.Minecraft.Installers;
using SyneNix.Infrastructure.Services.Minecraft.Java;
using SyneNix.Infrastructure.Services.Minecraft.Launching;

namespace SyneNix.Tests.Infrastructure;

public sealed class GameLaunchServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task TheStandInClientRunsFromItsVersionJsonAndItsCrashIsReported()
    {
        var paths = TestDataRoot.NewPaths();
        // The jar and the JSON go under versions/standin-1 and are named after that id, the layout
        // the launch service reads.
        var version = Directory.CreateDirectory(Path.Combine(paths.GameDirectory, "versions", "standin-1")).FullName;
        File.Copy(GameJars.For("standin-1").Client.Path, Path.Combine(version, "standin-1.jar"));
        // The stand-in crashes on --crash, which this version passes only when a server is to be joined.
        File.WriteAllText(Path.Combine(version, "standin-1.json"), """
            {"id": "standin-1", "type": "release", "mainClass": "StandInClient", "libraries": [],
             "arguments": {"jvm": ["-cp", "${classpath}"],
                           "game": ["--username", "${auth_player_name}", "--version", "${version_name}",
                                    {"rules": [{"action": "allow", "features": {"is_quick_play_multiplayer": true}}], "value": "--crash"}]}}
            """);
        var instances = new JsonInstanceManagerService(paths);
        // The instance points at version id standin-1, so launching it uses the files written
        // above.
        var instance = (await instances.CreateAsync(new CreateInstanceRequest("Stand-in", "standin-1", "vanilla", null, new InstanceRuntimeSettings(), []), None)).Instance;
        var registry = new RunningGameRegistry(paths);
        var launcher = new TrackedGameLaunchService(
            new DefaultGameLaunchService(paths, new MinecraftInstallService(new HttpClient()), instances, new DefaultJavaResolver(), registry),
            instances);
        var options = new LaunchOptions(instance, Java(), 256, 512, 854, 480, false, string.Empty, string.Empty, string.Empty, string.Empty,
            false, string.Empty, string.Empty, string.Empty, "Steve", null, string.Empty);
        var lines = new List<LaunchLogLine>();

        var played = await launcher.LaunchAsync(options, new Collect(lines), None);
        // Only ServerAddress changes, which turns on is_quick_play_multiplayer and so adds
        // --crash.
        var crashed = await launcher.LaunchAsync(options with { ServerAddress = "localhost:25565" }, new Collect(lines), None);

        Assert.Equal(0, played.ExitCode);
        Assert.Contains(lines, line => line.Stream == "stdout" && line.Text.EndsWith("Setting user: Steve"));
        // The crashing run exits with code 1 and writes its message to stderr.
        Assert.Equal(1, crashed.ExitCode);
        Assert.Contains(lines, line => line.Stream == "stderr" && line.Text.Contains("crashed on request"));
        // Both launches have ended, so the registry has nothing left to recover.
        Assert.Empty(await registry.RecoverAsync(None));
        // The two short launches together are expected to total 2 play minutes.
        Assert.Equal(2, (await instances.GetProfilesAsync(None)).Single().Instance.TotalPlayMinutes);
    }

    internal static string Java()
    {
        var file = OperatingSystem.IsWindows() ? "java.exe" : "java";
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        // JAVA_HOME/bin is placed ahead of the PATH folders, so it is tried first.
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } home)
        {
            folders.Insert(0, Path.Combine(home, "bin"));
        }

        // First throws InvalidOperationException when no folder holds java, which fails the test
        // up front.
        return folders.Select(folder => Path.Combine(folder, file)).First(File.Exists);
    }

    // Unlike Progress<T>, records each line before LaunchAsync returns.
    private sealed class Collect(List<LaunchLogLine> lines) : IProgress<LaunchLogLine>
    {
        public void Report(LaunchLogLine value)
        {
            // Lines may be reported from the output and error streams on different threads, so
            // adds to the shared list are serialized.
            lock (lines)
            {
                lines.Add(value);
            }
        }
    }
}
