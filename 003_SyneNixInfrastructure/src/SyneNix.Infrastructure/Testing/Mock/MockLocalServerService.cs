/*
 * Simulates a local game server manager by keeping server profiles as a JSON list in the app's
 * local-servers file, while console history and EULA acceptance live only in this instance's
 * in-memory collections. Each profile change reads the whole list through GetProfilesAsync, edits
 * one entry and writes the whole list back. Reads seed and save one default profile when the
 * stored list is null or empty. Install reports progress and writes two config files. Start, stop
 * and kill only change the stored State, with start and stop also logging console lines. Players
 * and properties come back as fixed sample data.
 */
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Servers;
using SyneNix.Core.Services.Servers;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Testing.Mock;

public sealed class MockLocalServerService : ILocalServerService
{
    private readonly AppPaths _paths;
    /// <summary>
    /// Console history per profile id, trimmed by AddConsole to the newest 500 lines; it is never
    /// persisted.
    /// </summary>
    private readonly Dictionary<Guid, List<ServerConsoleLine>> _console = new();
    /// <summary>
    /// Ids passed to AcceptEulaAsync; kept only in memory and separate from the eula.txt that
    /// InstallAsync writes.
    /// </summary>
    private readonly HashSet<Guid> _eulaAccepted = new();
    public MockLocalServerService(AppPaths paths){ _paths=paths; }

    public async Task<IReadOnlyList<LocalServerProfile>> GetProfilesAsync(CancellationToken cancellationToken)
    {
        var existing = await JsonFileStore.ReadAsync<List<LocalServerProfile>>(_paths.LocalServersFile, cancellationToken);
        // A null or empty list falls through to the default seed, which is saved so later reads
        // return that same fixed Id.
        if (existing != null && existing.Count > 0) return existing;

        var defaults = new List<LocalServerProfile>
        {
            new(Guid.Parse("cccccccc-cccc-cccc-cccc-cccccccccccc"), Loc.T("Домашний Fabric сервер"), LocalServerKind.Fabric, "1.20.1", "0.15.11", Path.Combine(_paths.ServerDirectory,"home-fabric"), "home.calbetia.local", 25565, 8, 4096, true, LocalServerState.Stopped)
        };
        await SaveProfilesAsync(defaults, cancellationToken);
        return defaults;
    }

    public async Task<LocalServerProfile> CreateProfileAsync(LocalServerProfile profile, CancellationToken cancellationToken)
    {
        var profiles = (await GetProfilesAsync(cancellationToken)).ToList();
        // An empty Id means a new profile. A supplied Id replaces any stored profile with that Id,
        // so this also acts as an upsert, and the replaced entry moves to the end of the list.
        var normalized = profile.Id == Guid.Empty ? profile with { Id = Guid.NewGuid() } : profile;
        profiles.RemoveAll(x => x.Id == normalized.Id);
        profiles.Add(normalized);
        await SaveProfilesAsync(profiles, cancellationToken);
        AddConsole(normalized.Id, "INFO", Loc.F("Профиль сервера создан: {0}", normalized.Name));
        return normalized;
    }

    public async Task<LocalServerProfile> InstallAsync(Guid profileId, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // An unknown Id throws InvalidOperationException here, before any directory is created.
        var profile = await ChangeStateAsync(profileId, LocalServerState.Installing, cancellationToken);
        Directory.CreateDirectory(profile.WorkingDirectory);

        // Eleven steps, i = 0 through 10, report 0.0, 0.1 … 1.0, each followed by a 50 ms delay,
        // about 550 ms in total. Cancelling leaves the stored state as Installing, because the
        // final ChangeStateAsync is not reached.
        for (var i=0;i<=10;i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(i/10.0);
            await Task.Delay(50, cancellationToken);
        }

        // Both files are overwritten if they exist. The properties file takes port, player limit
        // and name from the profile.
        await File.WriteAllTextAsync(Path.Combine(profile.WorkingDirectory,"eula.txt"), "eula=true", cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(profile.WorkingDirectory,"server.properties"), $"server-port={profile.Port}\nmax-players={profile.MaxPlayers}\nmotd={profile.Name}\n", cancellationToken);
        AddConsole(profile.Id, "INFO", Loc.T("server.jar и базовые файлы подготовлены. Реальный загрузчик подключается к Fabric/Forge/NeoForge/Paper источникам."));
        // Reloads the list from disk rather than reusing the earlier copy, so the returned profile
        // reflects whatever is stored now.
        return await ChangeStateAsync(profileId, LocalServerState.Stopped, cancellationToken);
    }

    public Task AcceptEulaAsync(Guid profileId, CancellationToken cancellationToken)
    {
        _eulaAccepted.Add(profileId);
        return Task.CompletedTask;
    }

    public Task<bool> IsEulaAcceptedAsync(Guid profileId, CancellationToken cancellationToken)
    {
        return Task.FromResult(_eulaAccepted.Contains(profileId));
    }

    public Task<LocalServerProfile> StartAsync(Guid profileId, CancellationToken cancellationToken)
    {
        AddConsole(profileId, "INFO", Loc.T("Запуск сервера через Java process manager."));
        AddConsole(profileId, "INFO", Loc.T("FT tunnel: домен будет указывать на локальный порт, когда будет подключён tunnel service."));
        return ChangeStateAsync(profileId, LocalServerState.Running, cancellationToken);
    }

    public Task<LocalServerProfile> StopAsync(Guid profileId, CancellationToken cancellationToken)
    {
        AddConsole(profileId, "INFO", Loc.T("Команда stop отправлена серверу."));
        return ChangeStateAsync(profileId, LocalServerState.Stopped, cancellationToken);
    }

    public async Task<bool> TryStopGracefullyAsync(Guid profileId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The timeout is not used. The result is always true unless StopAsync throws, for example
        // for an unknown Id.
        await StopAsync(profileId, cancellationToken);
        return true;
    }

    public Task<LocalServerProfile> KillAsync(Guid profileId, CancellationToken cancellationToken)
        => ChangeStateAsync(profileId, LocalServerState.Stopped, cancellationToken);

    public Task SendCommandAsync(Guid profileId, string command, CancellationToken cancellationToken)
    {
        AddConsole(profileId, "CMD", command);
        AddConsole(profileId, "INFO", Loc.F("Команда принята UI: {0}", command));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ServerConsoleLine>> GetConsoleAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // The two greeting lines are seeded only if nothing was logged for this profile before.
        // After a create or a command, the greeting never appears.
        if (!_console.TryGetValue(profileId, out var lines))
        {
            lines = new List<ServerConsoleLine>
            {
                new(DateTimeOffset.Now,"INFO", Loc.T("Консоль готова. Сервер пока не запущен.")),
                new(DateTimeOffset.Now,"INFO", Loc.T("После подключения process runner сюда будет попадать stdout/stderr server.jar."))
            };
            _console[profileId] = lines;
        }
        // Returns the live list rather than a copy, so later AddConsole calls show through it.
        return Task.FromResult<IReadOnlyList<ServerConsoleLine>>(lines);
    }

    public Task<IReadOnlyList<ServerProperty>> GetPropertiesAsync(Guid profileId, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<ServerProperty>>(new[]
        {
            new ServerProperty("motd","CalbeTia local server",Loc.T("Название сервера в списке Multiplayer.")),
            new ServerProperty("max-players","8",Loc.T("Максимальное число игроков.")),
            new ServerProperty("online-mode","true",Loc.T("Для FT/Drasl серверов режим должен быть совместим с выбранной auth-схемой.")),
            new ServerProperty("enable-command-block","false",Loc.T("Разрешение командных блоков.")),
            new ServerProperty("view-distance","10",Loc.T("Дальность прорисовки серверных чанков."))
        });

    public Task SavePropertiesAsync(Guid profileId, IReadOnlyList<ServerProperty> properties, CancellationToken cancellationToken)
    {
        // Properties are only counted and logged. GetPropertiesAsync keeps returning the same five
        // fixed values.
        AddConsole(profileId, "INFO", Loc.F("server.properties сохранён: {0} параметров.", properties.Count));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the profile unchanged without touching the stored list.
    /// </summary>
    public Task<LocalServerProfile> UpdateProfileAsync(LocalServerProfile profile, CancellationToken cancellationToken)
        => Task.FromResult(profile);

    public Task SetWhitelistAsync(Guid profileId, IReadOnlyList<ServerPlayer> players, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Each call generates fresh random UUIDs, so the same names get different ids on every call.
    /// </summary>
    public Task<IReadOnlyList<ServerPlayer>> GetPlayersAsync(Guid profileId, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<ServerPlayer>>(new[]
        {
            new ServerPlayer("TechnoSteve", Guid.NewGuid().ToString("D"), true, true, false),
            new ServerPlayer("PixelMaster", Guid.NewGuid().ToString("D"), true, false, false),
            new ServerPlayer("BlockedUser", Guid.NewGuid().ToString("D"), false, false, true)
        });

    /// <summary>
    /// Shared by install, start, stop and kill. It throws for an unknown Id and otherwise saves the
    /// whole list with only this profile's State replaced.
    /// </summary>
    private async Task<LocalServerProfile> ChangeStateAsync(Guid profileId, LocalServerState state, CancellationToken cancellationToken)
    {
        var profiles = (await GetProfilesAsync(cancellationToken)).ToList();
        var index = profiles.FindIndex(x => x.Id == profileId);
        if (index < 0) throw new InvalidOperationException("Server profile not found.");
        var updated = profiles[index] with { State = state };
        profiles[index] = updated;
        await SaveProfilesAsync(profiles, cancellationToken);
        return updated;
    }
    private Task SaveProfilesAsync(List<LocalServerProfile> profiles, CancellationToken cancellationToken) => JsonFileStore.WriteAsync(_paths.LocalServersFile, profiles, cancellationToken);
    private void AddConsole(Guid profileId, string level, string message)
    {
        // Creates the list on first use, so logging works for any Id, including ones with no
        // stored profile.
        if (!_console.TryGetValue(profileId, out var lines)) { lines=new List<ServerConsoleLine>(); _console[profileId]=lines; }
        lines.Add(new ServerConsoleLine(DateTimeOffset.Now, level, message));
        // Keeps the newest 500 lines. At 501 it removes one line from the front, the oldest.
        if (lines.Count>500) lines.RemoveRange(0,lines.Count-500);
    }
}
