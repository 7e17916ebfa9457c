/*
 * Builds and runs the Java command line for a build. It merges the version JSON with its
 * inheritsFrom parents, applies the rules, fills in ${...} placeholders and optionally puts a
 * wrapper command in front. CreateLaunchPlanAsync builds the command with the access token hidden
 * and returns it as one quoted string for display. LaunchAsync builds it with the real token and
 * runs an optional pre-launch command, then the game, then an optional post-exit command. RunAsync
 * runs every process: it streams its output, registers a game in the running-games registry while
 * it runs, and removes that entry afterwards.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SyneNix.Core;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Java;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Minecraft;
using SyneNix.Infrastructure.Launching;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>
/// Запускает установленную версию Minecraft: командная строка собирается из version.json (с учётом
/// <c>inheritsFrom</c>, rules и подстановок <c>${...}</c>), вывод игры построчно уходит в лог, запущенная
/// игра записывается в <see cref="IRunningGameRegistry"/> до своего завершения.
/// </summary>
public sealed partial class DefaultGameLaunchService(
    AppPaths paths,
    IMinecraftInstallService installer,
    IInstanceManagerService instances,
    IJavaResolver javaResolver,
    IRunningGameRegistry runningGames) : IGameLaunchService
{
    /// <summary>
    /// Used in the displayed plan in place of a non-empty access token.
    /// </summary>
    private const string Redacted = "<redacted>";
    /// <summary>
    /// These are the same variable names that CreateStartInfo sets, so the plan shows which
    /// environment variables the real launch adds.
    /// </summary>
    private static readonly string[] EnvironmentKeys = ["FT_LAUNCHER", "FT_INSTANCE_ID"];

    public async Task<IReadOnlyList<GameInstance>> GetInstancesAsync(CancellationToken cancellationToken)
        => (await instances.GetProfilesAsync(cancellationToken)).Select(profile => profile.Instance).ToList();

    public Task<IReadOnlyList<JavaInstallation>> DetectJavaAsync(CancellationToken cancellationToken)
        => javaResolver.FindInstalledJavaAsync(cancellationToken);

    public async Task SaveInstanceAsync(GameInstance instance, CancellationToken cancellationToken)
    {
        // A new build gets default runtime settings and empty collections, while an existing one
        // keeps everything except its GameInstance.
        var existing = (await instances.GetProfilesAsync(cancellationToken))
            .FirstOrDefault(profile => profile.Instance.Id == instance.Id);
        await instances.SaveAsync(
            existing is null
                ? new GameInstanceProfile(instance, new InstanceRuntimeSettings(), [], new Dictionary<string, string>())
                : existing with { Instance = instance },
            cancellationToken);
    }

    public async Task<LaunchPlan> CreateLaunchPlanAsync(LaunchOptions options, CancellationToken cancellationToken)
    {
        var (executable, arguments, versionId) = await BuildCommandAsync(options, redactToken: true, cancellationToken);
        return new LaunchPlan(
            executable,
            string.Join(' ', arguments.Select(Quote)),
            options.Instance.Directory,
            EnvironmentKeys,
            Loc.F("Minecraft {0} для сборки «{1}»", versionId, options.Instance.Name));
    }

    public async Task<GameProcessResult> LaunchAsync(
        LaunchOptions options,
        IProgress<LaunchLogLine>? log,
        CancellationToken cancellationToken)
    {
        var (executable, arguments, _) = await BuildCommandAsync(options, redactToken: false, cancellationToken);
        // The folder must exist before the pre-launch command, because every process started here
        // uses it as its working directory.
        Directory.CreateDirectory(options.Instance.Directory);

        if (!string.IsNullOrWhiteSpace(options.PreLaunchCommand))
        {
            // Вывод команды не идёт в лог игры: первая строка лога означает, что игра уже стартовала.
            var code = await RunAsync(Shell(options, options.PreLaunchCommand), null, null, cancellationToken);
            // A non-zero exit code stops the launch before the game process is started.
            if (code != 0)
            {
                throw new InvalidOperationException(Loc.F("Команда перед запуском завершилась с кодом {0}, игра не запущена.", code));
            }
        }

        var startedAt = DateTimeOffset.UtcNow;
        var exitCode = await RunAsync(CreateStartInfo(options, executable, arguments), log, options.Instance.Id, cancellationToken);
        var finishedAt = DateTimeOffset.UtcNow;

        if (!string.IsNullOrWhiteSpace(options.PostExitCommand))
        {
            // The post-exit command runs only if the game run did not throw, so a cancelled launch
            // skips it. Its output goes to the game log, and its exit code is ignored.
            await RunAsync(Shell(options, options.PostExitCommand), log, null, CancellationToken.None);
        }

        return new GameProcessResult(exitCode, startedAt, finishedAt, finishedAt - startedAt);
    }

    /// <summary>
    /// Исполняемый файл (обёртка или Java) и его аргументы. Версия — профиль загрузчика сборки, если он есть,
    /// иначе её версия Minecraft.
    /// </summary>
    private async Task<(string Executable, List<string> Arguments, string VersionId)> BuildCommandAsync(
        LaunchOptions options,
        bool redactToken,
        CancellationToken cancellationToken)
    {
        var instance = options.Instance;
        // The loader's version id, when present, takes priority, so a modded build reads the
        // loader's JSON first and reaches vanilla through inheritsFrom.
        var versionId = string.IsNullOrWhiteSpace(instance.LaunchVersionId) ? instance.MinecraftVersion : instance.LaunchVersionId;
        // ReadChain throws if any JSON in the inheritance chain is missing, before the installer
        // is asked about the version.
        var chain = ReadChain(versionId);
        var installed = await installer.InspectInstalledAsync(versionId, paths.GameDirectory, cancellationToken);
        if (installed is null)
        {
            throw new InvalidOperationException(Loc.F("Версия {0} не установлена.", versionId));
        }

        // The chain runs from the requested version at index 0 to the topmost parent at the end.
        var root = chain[^1];
        var child = chain[0];
        // First takes the value from the child before its parents, so a loader's mainClass
        // overrides vanilla's.
        var mainClass = First(chain, version => Text(version, "mainClass"))
            ?? throw new InvalidOperationException(Loc.F("В версии {0} не указан mainClass.", versionId));
        var joinServer = !string.IsNullOrWhiteSpace(options.ServerAddress);
        var features = MojangRuleEvaluator.FeaturesFor(joinServer);
        var assetsRoot = Path.Combine(paths.GameDirectory, "assets");
        // With redaction, any non-empty token becomes the marker. Otherwise a blank token becomes
        // "0". For example, redactToken true with "" gives "0".
        var accessToken = redactToken && options.AccessToken.Length > 0 ? Redacted
            : string.IsNullOrWhiteSpace(options.AccessToken) ? "0" : options.AccessToken;
        var uuid = (options.PlayerUuid ?? Guid.Empty).ToString("N");
        // Keys match the ${name} placeholders in the version JSON. Substitute leaves any
        // placeholder not listed here unchanged.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["auth_player_name"] = string.IsNullOrWhiteSpace(options.PlayerName) ? "Player" : options.PlayerName,
            ["version_name"] = versionId,
            ["game_directory"] = instance.Directory,
            ["assets_root"] = assetsRoot,
            ["game_assets"] = assetsRoot,
            ["assets_index_name"] = First(chain, version => version.TryGetProperty("assetIndex", out var index) ? Text(index, "id") : Text(version, "assets")) ?? "legacy",
            ["auth_uuid"] = uuid,
            ["auth_access_token"] = accessToken,
            ["auth_session"] = accessToken,
            ["user_type"] = "msa",
            ["user_properties"] = "{}",
            ["version_type"] = Text(child, "type") ?? "release",
            ["natives_directory"] = Path.Combine(paths.GameDirectory, "versions", Text(root, "id") ?? versionId, "natives"),
            ["launcher_name"] = "SyneNix",
            ["launcher_version"] = LauncherVersion.Current,
            ["classpath"] = string.Join(Path.PathSeparator, installed.ClasspathEntries),
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["library_directory"] = Path.Combine(paths.GameDirectory, "libraries"),
            ["resolution_width"] = options.WindowWidth.ToString(),
            ["resolution_height"] = options.WindowHeight.ToString(),
            ["quickPlayMultiplayer"] = options.ServerAddress,
        };

        var java = new List<string>();
        // Memory flags are added only for positive values, so 0 leaves the JVM defaults.
        if (options.MinMemoryMb > 0)
        {
            java.Add($"-Xms{options.MinMemoryMb}M");
        }

        if (options.MaxMemoryMb > 0)
        {
            java.Add($"-Xmx{options.MaxMemoryMb}M");
        }

        // User JVM arguments come before the chain's own JVM arguments.
        java.AddRange(SplitCommandLine(options.CustomJvmArguments));
        if (options.AddDraslArguments)
        {
            if (!string.IsNullOrWhiteSpace(options.DraslAuthlibInjectorPath))
            {
                // A trailing '/' is trimmed, and "/authlib-injector" is appended unless the URL
                // already ends with it. The auto-update property below is added whenever
                // AddDraslArguments is set, even without an injector path.
                var url = options.DraslBaseUrl.TrimEnd('/');
                java.Add($"-javaagent:{options.DraslAuthlibInjectorPath}={(url.EndsWith("/authlib-injector", StringComparison.Ordinal) ? url : url + "/authlib-injector")}");
            }

            java.Add("-DLoki.auto_update=false");
        }

        java.Add("-Dft.launcher=true");
        java.Add("-Dft.instance=" + instance.Name);
        // The logging argument is looked up first in the child and then in the parents. It is used
        // only when the installer reports a logging config path, which replaces ${path}.
        var logging = First(chain, version => version.TryGetProperty("logging", out var l) && l.TryGetProperty("client", out var c) ? Text(c, "argument") : null);
        if (logging is not null && !string.IsNullOrWhiteSpace(installed.LoggingConfigPath))
        {
            java.Add(logging.Replace("${path}", installed.LoggingConfigPath, StringComparison.Ordinal));
        }

        // Старые версии (без arguments) сами не передают JVM classpath и natives — их добавляет лаунчер.
        var legacy = !root.TryGetProperty("arguments", out _);
        var game = new List<string>();
        if (legacy)
        {
            // minecraftArguments is split on single spaces and dropped if empty, taking the first
            // value found from child to parent.
            game.AddRange((First(chain, version => Text(version, "minecraftArguments")) ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        // Reversing the chain adds the topmost parent's arguments first, so each child's arguments
        // follow its parent's.
        foreach (var version in Enumerable.Reverse(chain))
        {
            AddArguments(version, "jvm", java, features);
            AddArguments(version, "game", game, features);
        }

        if (legacy)
        {
            if (OperatingSystem.IsMacOS())
            {
                java.Add("-XstartOnFirstThread");
            }

            // These placeholders are filled in by the substitution of the JVM arguments further
            // down.
            java.AddRange(["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]);
        }

        game = game.Select(argument => Substitute(argument, values)).ToList();
        // The size is added only when both dimensions are positive and no --width is already in
        // the game arguments.
        if (!game.Contains("--width") && options.WindowWidth > 0 && options.WindowHeight > 0)
        {
            game.AddRange(["--width", values["resolution_width"], "--height", values["resolution_height"]]);
        }

        if (options.Fullscreen)
        {
            game.Add("--fullscreen");
        }

        // When the rule-selected arguments already contain --quickPlayMultiplayer, the
        // --server/--port pair is not added.
        if (joinServer && !game.Contains("--quickPlayMultiplayer"))
        {
            var (host, port) = SplitAddress(options.ServerAddress.Trim());
            game.AddRange(["--server", host, "--port", port]);
        }

        // The final order is: JVM arguments with placeholders filled in, then the main class, then
        // the game arguments.
        var arguments = java.Select(argument => Substitute(argument, values)).Append(mainClass).Concat(game).ToList();
        var wrapper = SplitCommandLine(options.WrapperCommand);
        if (wrapper.Count == 0)
        {
            return (options.JavaPath, arguments, versionId);
        }

        // For example, a wrapper "a -b" gives the executable a and the arguments -b, then the Java
        // path, then the game command.
        return (wrapper[0], wrapper.Skip(1).Append(options.JavaPath).Concat(arguments).ToList(), versionId);
    }

    /// <summary>version.json версии и всех её родителей по <c>inheritsFrom</c>, начиная с самой версии.</summary>
    private List<JsonElement> ReadChain(string versionId)
    {
        var chain = new List<JsonElement>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The loop stops at an empty inheritsFrom or at an id already seen (compared without
        // regard to case), so a cycle ends instead of looping forever.
        for (string? id = versionId; !string.IsNullOrWhiteSpace(id) && seen.Add(id);)
        {
            var file = Path.Combine(paths.GameDirectory, "versions", id, id + ".json");
            if (!File.Exists(file))
            {
                throw new InvalidOperationException(Loc.F("Версия {0} не установлена.", id));
            }

            using var document = JsonDocument.Parse(File.ReadAllText(file));
            // Clone is needed because the document is disposed at the end of each iteration, and
            // the element must outlive it.
            var version = document.RootElement.Clone();
            chain.Add(version);
            id = Text(version, "inheritsFrom");
        }

        return chain;
    }

    private static void AddArguments(JsonElement version, string kind, List<string> target, IReadOnlyDictionary<string, bool> features)
    {
        if (!version.TryGetProperty("arguments", out var arguments) || !arguments.TryGetProperty(kind, out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var item in list.EnumerateArray())
        {
            // Plain strings are always added. Objects are added only when their rules pass and
            // they have a "value", and null strings inside become empty arguments.
            if (item.ValueKind == JsonValueKind.String)
            {
                target.Add(item.GetString()!);
            }
            else if (MojangRuleEvaluator.IsAllowed(item, features) && item.TryGetProperty("value", out var value))
            {
                target.AddRange(value.ValueKind == JsonValueKind.Array
                    ? value.EnumerateArray().Select(part => part.GetString() ?? string.Empty)
                    : [value.GetString() ?? string.Empty]);
            }
        }
    }

    private static string? First(List<JsonElement> chain, Func<JsonElement, string?> read)
        => chain.Select(read).FirstOrDefault(value => value is not null);

    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static string Substitute(string argument, IReadOnlyDictionary<string, string> values)
        => Placeholder().Replace(argument, match => values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);

    private static (string Host, string Port) SplitAddress(string address)
    {
        // For example, "host:25566" gives ("host", "25566") and "host" gives ("host", "25565").
        // "::1", ":25565" and "host:abc" all keep the whole text as the host and use 25565.
        var colon = address.LastIndexOf(':');
        return colon > 0 && address.IndexOf(':') == colon && int.TryParse(address[(colon + 1)..], out _)
            ? (address[..colon], address[(colon + 1)..])
            : (address, "25565");
    }

    /// <summary>Разбивает строку на аргументы по пробелам; кавычки (" или ') объединяют аргумент с пробелами.</summary>
    private static List<string> SplitCommandLine(string? text)
    {
        // There are no escape characters, and an unclosed quote runs to the end of the text. For
        // example, -Da="x y" '' gives "-Da=x y" and an empty argument, because the quoted flag
        // keeps an empty quoted pair.
        var result = new List<string>();
        var current = new StringBuilder();
        var quote = '\0';
        var quoted = false;
        foreach (var c in text ?? string.Empty)
        {
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                quoted = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (current.Length > 0 || quoted)
                {
                    result.Add(current.ToString());
                    current.Clear();
                    quoted = false;
                }
            }
            else
            {
                current.Append(c);
            }
        }

        if (current.Length > 0 || quoted)
        {
            result.Add(current.ToString());
        }

        return result;
    }

    /// <summary>
    /// An empty argument, or one with whitespace or a double quote, is wrapped in quotes with its
    /// inner quotes escaped by a backslash.
    /// </summary>
    private static string Quote(string argument)
        => argument.Length > 0 && !argument.Any(char.IsWhiteSpace) && !argument.Contains('"') ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";

    private static ProcessStartInfo CreateStartInfo(LaunchOptions options, string executable, IEnumerable<string> arguments)
    {
        // This constructor fills ArgumentList, so each argument reaches the process separately and
        // needs no quoting.
        var start = new ProcessStartInfo(executable, arguments) { WorkingDirectory = options.Instance.Directory };
        start.Environment["FT_LAUNCHER"] = "1";
        start.Environment["FT_INSTANCE_ID"] = options.Instance.Id.ToString();
        return start;
    }

    /// <summary>Команда пользователя через оболочку системы: cmd /c на Windows, /bin/sh -c на остальных.</summary>
    private static ProcessStartInfo Shell(LaunchOptions options, string command)
        => OperatingSystem.IsWindows()
            ? CreateStartInfo(options, "cmd.exe", ["/c", command])
            : CreateStartInfo(options, "/bin/sh", ["-c", command]);

    /// <summary>
    /// Запускает процесс без оболочки, пересылает его stdout/stderr построчно в <paramref name="log"/> и ждёт
    /// завершения. С <paramref name="instanceId"/> процесс до своего выхода записан в реестре запущенных игр.
    /// Отмена завершает процесс вместе с дочерними.
    /// </summary>
    private async Task<int> RunAsync(
        ProcessStartInfo start,
        IProgress<LaunchLogLine>? log,
        Guid? instanceId,
        CancellationToken cancellationToken)
    {
        // Redirecting output requires UseShellExecute to be false.
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException(Loc.F("Не удалось запустить {0}.", start.FileName));
        // Both streams are drained from the moment the process starts, so full pipe buffers cannot
        // block it while this method waits.
        var pumps = Task.WhenAll(PumpAsync(process.StandardOutput, "stdout", log), PumpAsync(process.StandardError, "stderr", log));
        var recorded = instanceId is { } id && await TryRecordAsync(id, process);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the whole process tree and rethrows. The finally block still
            // waits for the readers to finish and removes the registry entry.
            process.Kill(entireProcessTree: true);
            throw;
        }
        finally
        {
            await pumps;
            if (recorded)
            {
                // CancellationToken.None lets the entry be removed even after the launch was
                // cancelled.
                await runningGames.RemoveAsync(instanceId!.Value, process.Id, CancellationToken.None);
            }
        }

        return process.ExitCode;
    }

    private async Task<bool> TryRecordAsync(Guid instanceId, Process process)
    {
        DateTimeOffset startedUtc;
        try
        {
            // StartTime throws once the process has exited, which is what the catch below relies
            // on.
            startedUtc = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
        }
        // Процесс уже завершился: записывать нечего.
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            return false;
        }

        await runningGames.AddAsync(instanceId, process.Id, startedUtc, CancellationToken.None);
        return true;
    }

    private static async Task PumpAsync(StreamReader reader, string stream, IProgress<LaunchLogLine>? log)
    {
        // ReadLineAsync returns null at end of stream. Each line is stamped with the time it was
        // read.
        while (await reader.ReadLineAsync() is { } line)
        {
            log?.Report(new LaunchLogLine(DateTimeOffset.UtcNow, stream, line));
        }
    }

    /// <summary>
    /// Group 1 captures the name between "${" and the first "}".
    /// </summary>
    [GeneratedRegex(@"\$\{([^}]+)\}")]
    private static partial Regex Placeholder();
}
