/*
 * Runs locally hosted Minecraft servers: profiles are kept as a JSON list, server files sit in
 * each profile's working directory, and each started server is one java child process. Every
 * profile id gets an in-memory Session on first use. Process output flows through Session.Receive
 * into a bounded console queue and a set of online players, and moves the state from Starting to
 * Running; WatchAsync sets Stopped or Crashed when the process exits. Session.Exit is the running
 * signal that start, stop, kill and commands all check, and server.properties is edited line by
 * line so untouched keys and comments survive.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Servers;
using SyneNix.Core.Services.Servers;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Services.Minecraft.Servers;

/// <summary>
/// Runs the player's own servers: profiles in <see cref="AppPaths.LocalServersFile"/>, the server files (jar,
/// <c>eula.txt</c>, <c>server.properties</c>, <c>whitelist.json</c>) in each profile's folder, and one java process
/// per server whose output is kept as console lines. Run states live in memory: after a launcher restart every
/// server reads as stopped.
/// </summary>
public sealed partial class LocalServerProcessService(
    AppPaths paths,
    IServerJarProviderService jars,
    IServerLaunchPreparer preparer) : ILocalServerService
{
    /// <summary>
    /// Add drops the oldest line once the queue grows past this, so each session keeps at most 2000
    /// console lines.
    /// </summary>
    private const int MaxConsoleLines = 2000;
    private const string PropertiesFile = "server.properties";
    /// <summary>
    /// UTF-8 without a byte order mark, shared by the redirected streams and the files written
    /// here, so no BOM lands in front of the first key of eula.txt or server.properties.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// One Session per profile id, added on demand by SessionOf and never removed here; the
    /// concurrent dictionary lets overlapping service calls look sessions up at once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Session> sessions = new();

    /// <summary>
    /// The stored state is ignored: WithState overlays each profile with its session's state, and
    /// profiles without a session read as Stopped.
    /// </summary>
    public async Task<IReadOnlyList<LocalServerProfile>> GetProfilesAsync(CancellationToken cancellationToken)
        => (await ReadProfilesAsync(cancellationToken)).Select(WithState).ToList();

    public async Task<LocalServerProfile> CreateProfileAsync(LocalServerProfile profile, CancellationToken cancellationToken)
    {
        // An empty id gets a fresh Guid; the saved state is always Stopped because the live state
        // only comes from the session.
        var created = profile with
        {
            Id = profile.Id == Guid.Empty ? Guid.NewGuid() : profile.Id,
            State = LocalServerState.Stopped,
        };
        // Any stored entry with the same id is removed before the add, so creating with a known id
        // replaces that profile instead of duplicating it; the new entry goes to the end of the
        // list.
        await JsonFileStore.UpdateAsync<List<LocalServerProfile>>(paths.LocalServersFile, current =>
        {
            var profiles = current ?? [];
            profiles.RemoveAll(item => item.Id == created.Id);
            profiles.Add(created);
            return profiles;
        }, cancellationToken);
        return WithState(created);
    }

    public async Task<LocalServerProfile> UpdateProfileAsync(LocalServerProfile profile, CancellationToken cancellationToken)
    {
        await JsonFileStore.UpdateAsync<List<LocalServerProfile>>(paths.LocalServersFile, current =>
        {
            var profiles = current ?? [];
            int index = profiles.FindIndex(item => item.Id == profile.Id);
            // Thrown inside the update callback, so an unknown id fails the whole update.
            if (index < 0)
                throw NotFound();
            profiles[index] = profile with { State = LocalServerState.Stopped };
            return profiles;
        }, cancellationToken);
        // Port and player limit are pushed into server.properties only once the file exists;
        // before installation InstallAsync writes them itself.
        if (File.Exists(Path.Combine(profile.WorkingDirectory, PropertiesFile)))
            await WritePropertiesAsync(profile.WorkingDirectory,
                [("server-port", profile.Port.ToString()), ("max-players", profile.MaxPlayers.ToString())], cancellationToken);
        return WithState(profile);
    }

    /// <summary>
    /// Downloads the server (or its Forge/NeoForge installer, run with <c>--installServer</c>) into the profile's
    /// folder and writes port, player limit, name and whitelist into <c>server.properties</c>.
    /// </summary>
    public async Task<LocalServerProfile> InstallAsync(Guid profileId, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var profile = await FindAsync(profileId, cancellationToken);
        var session = SessionOf(profileId);
        // Reinstalling would overwrite the files of a live process, so a running server is
        // refused.
        if (session.IsRunning)
            throw new InvalidOperationException(Loc.T("Остановите сервер, чтобы переустановить его."));

        // The finally block puts the state back to Stopped on success, failure or cancellation
        // alike.
        session.State = LocalServerState.Installing;
        try
        {
            Directory.CreateDirectory(profile.WorkingDirectory);
            var package = await jars.ResolveAsync(profile.Kind, profile.MinecraftVersion, profile.LoaderVersion, cancellationToken);
            string file = await jars.DownloadAsync(package, profile.WorkingDirectory, progress, cancellationToken);
            // For installer packages the downloaded file is only the installer: it runs, is then
            // deleted, and LaunchTarget later finds the argument file or forge jar it produced. If
            // the installer fails, the exception skips the delete.
            if (package.RequiresInstallerRun)
            {
                await RunInstallerAsync(profile, package, session, cancellationToken);
                File.Delete(file);
            }

            // The whitelist is switched on and enforced, so only players in whitelist.json can
            // join a freshly installed server.
            await WritePropertiesAsync(profile.WorkingDirectory,
            [
                ("server-port", profile.Port.ToString()), ("max-players", profile.MaxPlayers.ToString()),
                ("motd", profile.Name), ("white-list", "true"), ("enforce-whitelist", "true"),
            ], cancellationToken);
            session.Add("INFO", Loc.F("Сервер Minecraft {0} установлен.", profile.MinecraftVersion));
        }
        finally
        {
            session.State = LocalServerState.Stopped;
        }

        return WithState(profile);
    }

    public async Task AcceptEulaAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var profile = await FindAsync(profileId, cancellationToken);
        Directory.CreateDirectory(profile.WorkingDirectory);
        // Replaces the whole file with a single line, dropping anything else it held.
        await File.WriteAllTextAsync(Path.Combine(profile.WorkingDirectory, "eula.txt"), "eula=true\n", Utf8, cancellationToken);
    }

    public async Task<bool> IsEulaAcceptedAsync(Guid profileId, CancellationToken cancellationToken)
    {
        string eula = Path.Combine((await FindAsync(profileId, cancellationToken)).WorkingDirectory, "eula.txt");
        // Accepted only when the file exists and some line parses to key "eula" with a value equal
        // to "true" ignoring case and spaces; for example "eula = TRUE " parses to ("eula", "TRUE
        // "), which trims to "TRUE" and passes. Comment lines parse to null and never match.
        return File.Exists(eula) && (await File.ReadAllLinesAsync(eula, cancellationToken))
            .Select(ParseLine)
            .Any(item => item is ("eula", var value) && value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts <c>java [agent] -Xms -Xmx -jar server.jar nogui</c> in the server's folder with the Java and agent the
    /// <see cref="IServerLaunchPreparer"/> hands out; its refusal stops the start with its own message.
    /// </summary>
    public async Task<LocalServerProfile> StartAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var profile = await FindAsync(profileId, cancellationToken);
        var session = SessionOf(profileId);
        // A second start while the process is alive just reports the current state instead of
        // launching another java.
        if (session.IsRunning)
            return WithState(profile);
        if (!await IsEulaAcceptedAsync(profileId, cancellationToken))
            throw new InvalidOperationException(Loc.T("Без согласия с EULA Minecraft сервер не запускается."));
        // Null means none of the three launch forms was found in the folder.
        var target = LaunchTarget(profile.WorkingDirectory)
            ?? throw new InvalidOperationException(Loc.T("Сервер ещё не установлен: в его папке нет файлов сервера."));

        var preparation = await preparer.PrepareAsync(profile.MinecraftVersion, null, cancellationToken);
        if (preparation.Error is not null)
            throw new InvalidOperationException(preparation.Error);
        string java = preparation.JavaPath
            ?? throw new InvalidOperationException(Loc.T("Не найдена Java для запуска сервера."));

        // Order matters: agent first, then heap, encoding, target and nogui. With MemoryMb 4096
        // and a plain jar this gives "-Xms4096M -Xmx4096M -Dstdout.encoding=UTF-8
        // -Dstderr.encoding=UTF-8 -jar server.jar nogui"; the encoding flags match the UTF-8
        // decoding set in StartJava.
        List<string> arguments = [];
        if (!string.IsNullOrWhiteSpace(preparation.JvmAgent))
            arguments.Add(preparation.JvmAgent);
        arguments.AddRange([$"-Xms{profile.MemoryMb}M", $"-Xmx{profile.MemoryMb}M",
            "-Dstdout.encoding=UTF-8", "-Dstderr.encoding=UTF-8", .. target, "nogui"]);
        // Clears what the previous run left behind before anything of the new run is recorded.
        session.Reset();
        session.State = LocalServerState.Starting;
        var process = StartJava(java, profile.WorkingDirectory, arguments, session);
        // Exit is set before Process: from here IsRunning is true, but while Process is still null
        // SendCommandAsync only logs a warning and KillAsync does nothing.
        session.Exit = WatchAsync(session, process);
        session.Process = process;
        return WithState(profile);
    }

    public async Task<LocalServerProfile> StopAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // A server that has not exited 30 seconds after "stop" is killed; cancellation is not
        // caught and ends the call without killing.
        if (!await TryStopGracefullyAsync(profileId, TimeSpan.FromSeconds(30), cancellationToken))
            return await KillAsync(profileId, cancellationToken);
        return WithState(await FindAsync(profileId, cancellationToken));
    }

    /// <summary>Sends <c>stop</c> (the server saves its worlds) and waits for the exit; false when it is still running.</summary>
    public async Task<bool> TryStopGracefullyAsync(Guid profileId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var session = SessionOf(profileId);
        // A server that is not running counts as stopped.
        if (!session.IsRunning)
            return true;
        // Stopping lasts until WatchAsync records the exit; a non-zero exit code still ends as
        // Crashed here, since Killed stays false.
        session.State = LocalServerState.Stopping;
        await SendCommandAsync(profileId, "stop", cancellationToken);
        try
        {
            // WaitAsync throws TimeoutException when the wait runs out; the process and Exit keep
            // running and the state stays Stopping.
            await session.Exit.WaitAsync(timeout, cancellationToken);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    public async Task<LocalServerProfile> KillAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var profile = await FindAsync(profileId, cancellationToken);
        var session = SessionOf(profileId);
        if (session.IsRunning && session.Process is { } process)
        {
            // Set before the kill so WatchAsync records Stopped even though a killed process exits
            // with a non-zero code.
            session.Killed = true;
            try
            {
                // The whole tree goes, covering children java may have started.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // Exited meanwhile.
            }

            // Waiting for WatchAsync means the returned profile already shows the final state.
            await session.Exit.WaitAsync(cancellationToken);
        }

        return WithState(profile);
    }

    public async Task SendCommandAsync(Guid profileId, string command, CancellationToken cancellationToken)
    {
        var session = SessionOf(profileId);
        // Surrounding spaces and leading slashes are removed, so "/whitelist add Steve " is sent
        // as "whitelist add Steve".
        string text = command.Trim().TrimStart('/');
        if (!session.IsRunning || session.Process is not { } process)
        {
            session.Add("WARN", Loc.T("Сервер не запущен — команда не отправлена."));
            return;
        }

        // The command is echoed into the console with level CMD before it is written.
        session.Add("CMD", "> " + text);
        await process.StandardInput.WriteLineAsync(text.AsMemory(), cancellationToken);
        // Flushed at once so the server reads the line now rather than when a buffer fills.
        await process.StandardInput.FlushAsync(cancellationToken);
    }

    public Task<IReadOnlyList<ServerConsoleLine>> GetConsoleAsync(Guid profileId, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<ServerConsoleLine>>(SessionOf(profileId).Lines());

    public async Task<IReadOnlyList<ServerProperty>> GetPropertiesAsync(Guid profileId, CancellationToken cancellationToken)
    {
        string file = Path.Combine((await FindAsync(profileId, cancellationToken)).WorkingDirectory, PropertiesFile);
        if (!File.Exists(file))
            return [];
        // Comments and blank lines parse to null and are dropped by OfType; Describe gives help
        // text for known keys and an empty string for the rest.
        return (await File.ReadAllLinesAsync(file, cancellationToken))
            .Select(ParseLine)
            .OfType<(string Key, string Value)>()
            .Select(item => new ServerProperty(item.Key, item.Value, Describe(item.Key)))
            .ToList();
    }

    /// <summary>Changes the given keys in <c>server.properties</c>; other keys and comments stay as they are.</summary>
    public async Task SavePropertiesAsync(Guid profileId, IReadOnlyList<ServerProperty> properties, CancellationToken cancellationToken)
        => await WritePropertiesAsync((await FindAsync(profileId, cancellationToken)).WorkingDirectory,
            properties.Select(item => (item.Key, item.Value)), cancellationToken);

    /// <summary>Everyone in <c>whitelist.json</c>, <c>ops.json</c>, <c>banned-players.json</c> and <c>usercache.json</c>.</summary>
    public async Task<IReadOnlyList<ServerPlayer>> GetPlayersAsync(Guid profileId, CancellationToken cancellationToken)
    {
        string directory = (await FindAsync(profileId, cancellationToken)).WorkingDirectory;
        var ops = await ReadPlayersAsync(directory, "ops.json", cancellationToken);
        var banned = await ReadPlayersAsync(directory, "banned-players.json", cancellationToken);
        // Files are joined in the order whitelist, ops, banned, usercache, and DistinctBy keeps
        // the first entry per name ignoring case, so the uuid from the earliest file wins. Online,
        // op and banned flags are name matches that also ignore case.
        var known = (await ReadPlayersAsync(directory, "whitelist.json", cancellationToken))
            .Concat(ops).Concat(banned)
            .Concat(await ReadPlayersAsync(directory, "usercache.json", cancellationToken));
        var online = SessionOf(profileId).OnlineNames();
        return known
            .DistinctBy(player => player.Name, StringComparer.OrdinalIgnoreCase)
            .Select(player => new ServerPlayer(player.Name!, player.Uuid ?? string.Empty,
                online.Contains(player.Name!),
                ops.Any(op => string.Equals(op.Name, player.Name, StringComparison.OrdinalIgnoreCase)),
                banned.Any(ban => string.Equals(ban.Name, player.Name, StringComparison.OrdinalIgnoreCase))))
            .ToList();
    }

    /// <summary>Replaces <c>whitelist.json</c>; a running server reloads it at once.</summary>
    public async Task SetWhitelistAsync(Guid profileId, IReadOnlyList<ServerPlayer> players, CancellationToken cancellationToken)
    {
        string directory = (await FindAsync(profileId, cancellationToken)).WorkingDirectory;
        Directory.CreateDirectory(directory);
        // Entries are deduplicated by uuid, or by "name:" plus the name when the uuid is empty;
        // the prefix keeps a name key from colliding with a uuid. The first occurrence wins.
        await JsonFileStore.WriteAsync(Path.Combine(directory, "whitelist.json"),
            players.DistinctBy(player => string.IsNullOrEmpty(player.Uuid) ? "name:" + player.Name : player.Uuid)
                .Select(player => new PlayerEntry(player.Uuid, player.Name)).ToList(),
            cancellationToken);
        // Only a running server is told to reload; a stopped one reads the file at its next start.
        if (SessionOf(profileId).IsRunning)
            await SendCommandAsync(profileId, "whitelist reload", cancellationToken);
    }

    private async Task RunInstallerAsync(LocalServerProfile profile, ServerPackage package, Session session,
        CancellationToken cancellationToken)
    {
        // A missing Java path fails with the preparer's own error when it gave one.
        var preparation = await preparer.PrepareAsync(profile.MinecraftVersion, null, cancellationToken);
        string java = preparation.JavaPath
            ?? throw new InvalidOperationException(preparation.Error ?? Loc.T("Не найдена Java для запуска сервера."));
        // LaunchMode reads "java -jar <installer>.jar --installServer".
        var arguments = package.LaunchMode.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
        // Installer output goes into the same session console as the server's, which the failure
        // message points to.
        using var process = StartJava(java, profile.WorkingDirectory, arguments, session);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the installer tree is killed and the cancellation rethrown, so
            // InstallAsync's finally still resets the state.
            process.Kill(entireProcessTree: true);
            throw;
        }

        if (process.ExitCode != 0)
            throw new InvalidOperationException(Loc.F("Установщик {0} завершился с ошибкой (код {1}). Подробности — в консоли сервера.",
                package.Kind, process.ExitCode));
    }

    private static Process StartJava(string java, string directory, IEnumerable<string> arguments, Session session)
    {
        // Without the shell the ArgumentList entries reach java exactly as given, and all three
        // streams can be redirected.
        var start = new ProcessStartInfo(java)
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
        };
        foreach (string argument in arguments)
            start.ArgumentList.Add(argument);

        var process = new Process { StartInfo = start };
        // Lines whose text carries no level get INFO from stdout and WARN from stderr.
        process.OutputDataReceived += (_, line) => session.Receive(line.Data, "INFO");
        process.ErrorDataReceived += (_, line) => session.Receive(line.Data, "WARN");
        try
        {
            process.Start();
        }
        catch (Win32Exception exception)
        {
            process.Dispose();
            throw new InvalidOperationException(Loc.F("Не удалось запустить Java ({0}): {1}", java, exception.Message), exception);
        }

        // Asynchronous reading can only begin after Start; each line then arrives through the
        // handlers above.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    // Waits for the exit and the last output line; a non-zero exit the player did not ask for is a crash.
    private static async Task WatchAsync(Session session, Process process)
    {
        await process.WaitForExitAsync();
        int code = process.ExitCode;
        // Exit code 0 or a kill the player asked for means Stopped; any other exit is Crashed. For
        // example a kill after a stop timeout exits non-zero but still reads Stopped.
        session.State = code == 0 || session.Killed ? LocalServerState.Stopped : LocalServerState.Crashed;
        session.Add(code == 0 ? "INFO" : "WARN", Loc.F("Сервер завершил работу (код {0}).", code));
    }

    // What follows "java <options>": the server jar, Forge/NeoForge's argument file, or an older Forge's jar.
    private static string[]? LaunchTarget(string directory)
    {
        // Checked in order: server.jar, then a Forge/NeoForge argument file, then a forge- or
        // neoforge- jar.
        if (File.Exists(Path.Combine(directory, "server.jar")))
            return ["-jar", "server.jar"];
        string libraries = Path.Combine(directory, "libraries");
        // All of libraries is searched for the platform's argument file and the most recently
        // written one wins; java reads the arguments from the file named after "@".
        string? argumentFile = Directory.Exists(libraries)
            ? Directory.EnumerateFiles(libraries, OperatingSystem.IsWindows() ? "win_args.txt" : "unix_args.txt",
                    SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault()
            : null;
        if (argumentFile is not null)
            return ["@" + Path.GetRelativePath(directory, argumentFile)];
        // The first matching jar in enumeration order is used, skipping the installer; a folder
        // that does not exist yields null.
        string? jar = Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*.jar").Select(Path.GetFileName).OfType<string>()
                .FirstOrDefault(name => (name.StartsWith("forge-", StringComparison.OrdinalIgnoreCase)
                                         || name.StartsWith("neoforge-", StringComparison.OrdinalIgnoreCase))
                                        && !name.EndsWith("-installer.jar", StringComparison.OrdinalIgnoreCase))
            : null;
        return jar is null ? null : ["-jar", jar];
    }

    private static async Task WritePropertiesAsync(string directory, IEnumerable<(string Key, string Value)> values,
        CancellationToken cancellationToken)
    {
        string file = Path.Combine(directory, PropertiesFile);
        var lines = File.Exists(file) ? (await File.ReadAllLinesAsync(file, cancellationToken)).ToList() : [];
        foreach (var (key, value) in values)
        {
            // Backslashes are doubled first so the backslashes added for \n and \r are not doubled
            // again; a value "a\b" is written as "a\\b", and newlines cannot split a value over
            // lines.
            string line = key + "=" + value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            // The first line with a matching key is replaced in place, later duplicates stay as
            // they are, and keys not found are appended at the end.
            int index = lines.FindIndex(item => ParseLine(item)?.Key == key);
            if (index < 0)
                lines.Add(line);
            else
                lines[index] = line;
        }

        // The whole file is rewritten with the merged lines.
        await File.WriteAllLinesAsync(file, lines, Utf8, cancellationToken);
    }

    // One "key=value" line of a Java properties file; comments and blank lines give null.
    private static (string Key, string Value)? ParseLine(string line)
    {
        string text = line.TrimStart();
        // Leading spaces are ignored; lines starting with '#' or '!' are comments.
        if (text.Length == 0 || text[0] is '#' or '!')
            return null;
        // The first '=' or ':' splits key from value: "motd: Hi" gives ("motd", "Hi"), and a line
        // with no separator, such as "pvp", gives ("pvp", "").
        int split = text.IndexOfAny(['=', ':']);
        return split < 0
            ? (Unescape(text.TrimEnd()), string.Empty)
            : (Unescape(text[..split].Trim()), Unescape(text[(split + 1)..].TrimStart()));
    }

    private static string Unescape(string text)
        => PropertyEscape().Replace(text, match => match.Groups[1].Value switch
        {
            ['u', _, _, _, _] code => ((char)Convert.ToInt32(code[1..], 16)).ToString(),
            "t" => "\t",
            "n" => "\n",
            "r" => "\r",
            "f" => "\f",
            var other => other,
        });

    /// <summary>
    /// Only these keys carry a description; every other key gets an empty string.
    /// </summary>
    private static string Describe(string key) => key switch
    {
        "motd" => Loc.T("Название сервера в списке серверов."),
        "server-port" => Loc.T("Порт, на котором сервер ждёт игроков."),
        "max-players" => Loc.T("Максимальное число игроков."),
        "white-list" => Loc.T("Входить могут только игроки из списка допуска."),
        "online-mode" => Loc.T("Проверка входа игроков через сервер авторизации."),
        "difficulty" => Loc.T("Сложность игры."),
        "gamemode" => Loc.T("Режим игры для новых игроков."),
        "view-distance" => Loc.T("Дальность прорисовки серверных чанков."),
        _ => string.Empty,
    };

    /// <summary>
    /// Entries without a name are dropped, and a null read gives an empty list.
    /// </summary>
    private static async Task<List<PlayerEntry>> ReadPlayersAsync(string directory, string name, CancellationToken cancellationToken)
        => (await JsonFileStore.ReadAsync<List<PlayerEntry>>(Path.Combine(directory, name), cancellationToken) ?? [])
            .Where(player => !string.IsNullOrWhiteSpace(player.Name))
            .ToList();

    private async Task<List<LocalServerProfile>> ReadProfilesAsync(CancellationToken cancellationToken)
        => await JsonFileStore.ReadAsync<List<LocalServerProfile>>(paths.LocalServersFile, cancellationToken) ?? [];

    /// <summary>
    /// The profile file is re-read on each lookup, so changes made by other calls are always seen.
    /// </summary>
    private async Task<LocalServerProfile> FindAsync(Guid profileId, CancellationToken cancellationToken)
        => (await ReadProfilesAsync(cancellationToken)).FirstOrDefault(item => item.Id == profileId) ?? throw NotFound();

    private LocalServerProfile WithState(LocalServerProfile profile)
        => profile with { State = sessions.TryGetValue(profile.Id, out var session) ? session.State : LocalServerState.Stopped };

    /// <summary>
    /// The first call for an id creates its Session, which starts as Stopped with a completed Exit.
    /// </summary>
    private Session SessionOf(Guid profileId) => sessions.GetOrAdd(profileId, _ => new Session());

    private static InvalidOperationException NotFound() => new(Loc.T("Сервер не найден — обновите список серверов."));

    [GeneratedRegex(@"\\(u[0-9a-fA-F]{4}|.)")]
    private static partial Regex PropertyEscape();

    // "[12:00:00] [Server thread/INFO]: text" (vanilla, Fabric, Forge with a logger tag) or "[12:00:00 INFO]: text" (Paper).
    [GeneratedRegex(@"^\[\d{2}:\d{2}:\d{2}(?: (?<level>[A-Z]+))?\](?: \[[^\]]*/(?<level>[A-Z]+)\])?(?: \[[^\]]*\])?: (?<message>.*)$")]
    private static partial Regex LogLine();

    /// <summary>
    /// Names of 1 to 16 letters, digits or underscores, as in "Steve joined the game"; the match
    /// runs on the message after the log prefix is stripped.
    /// </summary>
    [GeneratedRegex(@"^(?<name>[A-Za-z0-9_]{1,16}) (?<event>joined|left) the game$")]
    private static partial Regex JoinLeave();

    /// <summary>
    /// Only uuid and name are read from the player files and written to whitelist.json.
    /// </summary>
    private sealed record PlayerEntry(string? Uuid, string? Name);

    private sealed class Session
    {
        /// <summary>
        /// Guards the console queue and the online set; State, Process and Killed are volatile
        /// instead, as output callbacks and WatchAsync touch them from other threads.
        /// </summary>
        private readonly object gate = new();
        private readonly Queue<ServerConsoleLine> lines = new();
        private readonly HashSet<string> online = new(StringComparer.OrdinalIgnoreCase);

        public volatile LocalServerState State = LocalServerState.Stopped;
        public volatile Process? Process;
        /// <summary>
        /// A completed task at first, so a new session reads as not running until StartAsync sets
        /// the watch task.
        /// </summary>
        public Task Exit = Task.CompletedTask;
        public volatile bool Killed;

        public bool IsRunning => !Exit.IsCompleted;

        // Before a new start: the previous (exited) process goes, with the players it saw online.
        public void Reset()
        {
            // Only an exited process reaches here, because StartAsync returns early while one is
            // running.
            Process?.Dispose();
            Process = null;
            Killed = false;
            lock (gate)
                online.Clear();
        }

        public void Receive(string? line, string fallbackLevel)
        {
            if (line is null)
                return;
            // A matched line is split into level and message: "[12:00:00] [Server thread/INFO]:
            // Done (3.2s)!" gives INFO and "Done (3.2s)!"; an unmatched line is kept whole with
            // the fallback level.
            var parsed = LogLine().Match(line);
            string message = parsed.Success ? parsed.Groups["message"].Value : line;
            Add(parsed.Groups["level"].Success ? parsed.Groups["level"].Value : fallbackLevel, message);
            // Only a Starting server moves to Running on the "Done (" line, so a Stopping state is
            // never overwritten here.
            if (State == LocalServerState.Starting && message.StartsWith("Done (", StringComparison.Ordinal))
                State = LocalServerState.Running;
            if (JoinLeave().Match(message) is { Success: true } player)
            {
                lock (gate)
                {
                    // Joins add the name and leaves remove it; the set ignores case, matching
                    // GetPlayersAsync's lookup.
                    if (player.Groups["event"].Value == "joined")
                        online.Add(player.Groups["name"].Value);
                    else
                        online.Remove(player.Groups["name"].Value);
                }
            }
        }

        public void Add(string level, string message)
        {
            lock (gate)
            {
                lines.Enqueue(new ServerConsoleLine(DateTimeOffset.Now, level, message));
                // With the cap at 2000, the 2001st line pushes out the oldest one.
                if (lines.Count > MaxConsoleLines)
                    lines.Dequeue();
            }
        }

        public ServerConsoleLine[] Lines()
        {
            lock (gate)
                return [.. lines];
        }

        public HashSet<string> OnlineNames()
        {
            // A copy, so callers can read it while join and leave lines keep changing the set.
            lock (gate)
                return new HashSet<string>(online, StringComparer.OrdinalIgnoreCase);
        }
    }
}
