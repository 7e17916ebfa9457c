/*
 * Stands in for game launching and keeps instance records in a JSON file under the app paths. On
 * the first read, when that file has no saved instances, two default instances are seeded and
 * written back. Saving rewrites the file with the instance added or replaced. The launch plan is a
 * readable JVM and game argument line built from the options, and launching only logs, waits
 * briefly and reports success without starting a process.
 */
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Launching;
using SyneNix.Infrastructure.Persistence.Storage;
using System.Runtime.InteropServices;

namespace SyneNix.Infrastructure.Testing.Mock;

public sealed class MockGameLaunchService : IGameLaunchService
{
    private AppPaths _paths;
    public MockGameLaunchService(AppPaths paths) { _paths = paths; }

    public async Task<IReadOnlyList<GameInstance>> GetInstancesAsync(CancellationToken cancellationToken)
    {
        var saved = await JsonFileStore.ReadAsync<List<GameInstance>>(_paths.InstancesFile, cancellationToken);
        // The pattern is true only for a non-null list with at least one entry, so both a null
        // read and an empty list fall through to the defaults.
        if (saved is { Count: > 0 }) return saved;
        var defaults = new List<GameInstance>
        {
            new(Guid.Parse("dddddddd-dddd-dddd-dddd-dddddddddddd"), "CalbeTia SMP Pack", "1.20.1", "Fabric", Path.Combine(_paths.InstancesDirectory, "calbetia-smp"), 1320, DateTimeOffset.UtcNow.AddHours(-3), "CalbeTia SMP"),
            new(Guid.Parse("eeeeeeee-eeee-eeee-eeee-eeeeeeeeeeee"), Loc.T("Строительный"), "1.20.4", "Vanilla", Path.Combine(_paths.InstancesDirectory, "builder"), 240, DateTimeOffset.UtcNow.AddDays(-2))
        };
        // Writing the defaults back means later calls read the same records, including their fixed
        // ids, instead of reseeding them.
        await JsonFileStore.WriteAsync(_paths.InstancesFile, defaults, cancellationToken);
        return defaults;
    }

    public Task<IReadOnlyList<JavaInstallation>> DetectJavaAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<JavaInstallation>>(new[]
        {
            new JavaInstallation("java", "system", 17, true, "System", "Detected"),
            new JavaInstallation(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "C:\\\\Program Files\\\\Zulu\\\\zulu-17\\\\bin\\\\javaw.exe" : "/usr/bin/java", "17", 17, true, "System", "Detected"),
            new JavaInstallation(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "C:\\\\Program Files\\\\Java\\\\jdk-21\\\\bin\\\\javaw.exe" : "/usr/lib/jvm/java-21-openjdk/bin/java", "21", 21, false, "System", "Detected")
        });

    public Task<LaunchPlan> CreateLaunchPlanAsync(LaunchOptions options, CancellationToken cancellationToken)
    {
        var args = new System.Text.StringBuilder();
        // Heap flags take the sizes in megabytes; for example, 1024 and 4096 give "-Xms1024M
        // -Xmx4096M".
        args.Append("-Xms").Append(options.MinMemoryMb).Append('M').Append(' ');
        args.Append("-Xmx").Append(options.MaxMemoryMb).Append('M').Append(' ');
        if (!string.IsNullOrWhiteSpace(options.CustomJvmArguments)) args.Append(options.CustomJvmArguments).Append(' ');
        if (options.AddDraslArguments)
        {
            // The agent path is quoted, and trailing slashes are trimmed from the base URL before
            // "/authlib-injector" is appended, so a base ending in "/" does not produce a double
            // slash. When the path is blank, no agent is added but the auto-update property still
            // is.
            if (!string.IsNullOrWhiteSpace(options.DraslAuthlibInjectorPath))
                args.Append("-javaagent:\"").Append(options.DraslAuthlibInjectorPath).Append("\"=").Append(options.DraslBaseUrl.TrimEnd('/')).Append("/authlib-injector ");
            args.Append("-DLoki.auto_update=false ");
        }
        args.Append("-Dft.launcher=true ");
        args.Append("-Dft.instance=\"").Append(options.Instance.Name).Append("\" ");
        args.Append("-cp \"<minecraft libraries + client jar>\" net.minecraft.client.main.Main ");
        args.Append("--version ").Append(options.Instance.MinecraftVersion).Append(' ');
        args.Append("--gameDir \"").Append(options.Instance.Directory).Append("\" ");
        args.Append("--assetsDir \"").Append(Path.Combine(_paths.GameDirectory, "assets")).Append("\" ");
        args.Append("--username ").Append(string.IsNullOrWhiteSpace(options.PlayerName) ? "Player" : options.PlayerName).Append(' ');
        // The real token never enters the string. The text gets one placeholder when no token is
        // given and "<redacted>" otherwise.
        args.Append("--accessToken ").Append(string.IsNullOrWhiteSpace(options.AccessToken) ? "<ft-access-token>" : "<redacted>").Append(' ');
        args.Append("--width ").Append(options.WindowWidth).Append(' ');
        args.Append("--height ").Append(options.WindowHeight).Append(' ');
        if (options.Fullscreen) args.Append("--fullscreen ");
        if (!string.IsNullOrWhiteSpace(options.ServerAddress)) args.Append("--server ").Append(options.ServerAddress).Append(' ');
        var note = Loc.T("LaunchPlan сформирован без запуска процесса. Подключи ProcessGameRunner, когда manifest/version pipeline будет готов.");
        // Trim drops the space left after the last argument.
        return Task.FromResult(new LaunchPlan(options.JavaPath, args.ToString().Trim(), options.Instance.Directory, new[] { "FT_LAUNCHER", "FT_INSTANCE_ID" }, note));
    }

    public async Task<GameProcessResult> LaunchAsync(LaunchOptions options, IProgress<LaunchLogLine>? log, CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.UtcNow;
        log?.Report(new LaunchLogLine(started, "mock", "Minecraft launch is simulated in MockGameLaunchService."));
        // A cancelled token makes the delay throw, so the caller sees cancellation instead of a
        // result.
        await Task.Delay(250, cancellationToken);
        var ended = DateTimeOffset.UtcNow;
        return new GameProcessResult(0, started, ended, ended - started);
    }

    public async Task SaveInstanceAsync(GameInstance instance, CancellationToken cancellationToken)
    {
        // Reading through GetInstancesAsync may seed and write the defaults first. Removing by Id
        // before adding turns this into an upsert, and a replaced instance moves to the end of the
        // list.
        var all = (await GetInstancesAsync(cancellationToken)).ToList();
        all.RemoveAll(x => x.Id == instance.Id);
        all.Add(instance);
        await JsonFileStore.WriteAsync(_paths.InstancesFile, all, cancellationToken);
    }
}
