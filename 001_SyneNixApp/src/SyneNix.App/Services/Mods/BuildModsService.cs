/*
 * Manages which mods a game build receives and records that choice in mod groups and instance
 * profiles. Each build has its own mod group, found through a metadata key. A separate shared
 * package group holds the client mods offered when a build is created. Checks call the optional
 * dependency resolver and turn its results into localized refusal reasons, with null meaning the
 * mod can be added. Optimization mods are checked role by role against what the build already
 * holds, and the project ids they add are kept in a metadata mark so they can be removed later.
 * Removing mods or detaching a group first takes a mods backup when a backup service is present.
 */
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Mods;
using SyneNix.Infrastructure.Services.Minecraft.Mods;

namespace SyneNix.App.Services.Mods;

public sealed class BuildModsService
{
    /// <summary>
    /// Profile metadata key whose value is the Guid string of the build's own group. OwnGroupId
    /// reads it, and LinkAsync writes it.
    /// </summary>
    public const string GroupKey = "ft.mods.group";

    /// <summary>
    /// This description is how stored groups are recognised, so changing the text would stop
    /// existing own groups from being found.
    /// </summary>
    public const string OwnGroupDescription = "Моды, добавленные в эту сборку.";

    public const string PackageDescription = "Пакет клиентских модов: предлагаются при создании сборки.";

    /// <summary>
    /// Profile metadata key holding a comma-separated list of the project ids that optimization
    /// added.
    /// </summary>
    public const string OptimizationKey = "ft.mods.optimization";

    private readonly IModGroupStore groups;
    private readonly IInstanceManagerService instances;
    /// <summary>
    /// Optional. When it is null, every check returns no reason and all mods are accepted.
    /// </summary>
    private readonly IModDependencyResolverService? resolver;
    /// <summary>
    /// Optional. When it is null, no snapshot is taken before removals.
    /// </summary>
    private readonly IInstanceBackupService? backups;

    public BuildModsService(IModGroupStore groups, IInstanceManagerService instances,
        IModDependencyResolverService? resolver = null, IInstanceBackupService? backups = null)
    {
        this.groups = groups;
        this.instances = instances;
        this.resolver = resolver;
        this.backups = backups;
        // Default budget shared by all optimization checks. An object initializer can replace it,
        // because init assignments run after this constructor.
        OptimizationCheckTimeout = TimeSpan.FromSeconds(15);
    }

    // Родная группа сборки и пакет клиентских модов узнаются по описанию.
    public static bool IsOwnGroup(ModGroup group)
        => string.Equals(group.Description, OwnGroupDescription, StringComparison.Ordinal)
           || string.Equals(group.Description, PackageDescription, StringComparison.Ordinal);

    /// <summary>
    /// Returns an empty list when no package group exists yet.
    /// </summary>
    public async Task<IReadOnlyList<ModGroupEntry>> GetPackageAsync(CancellationToken cancellationToken)
        => (await PackageGroupAsync(cancellationToken))?.Entries ?? [];

    /// <summary>
    /// Returns false if the package already holds the same source and project id. The package group
    /// is only created here, on the first add, and it is written by the save.
    /// </summary>
    public async Task<bool> AddToPackageAsync(ModGroupEntry entry, CancellationToken cancellationToken)
    {
        ModGroup package = await PackageGroupAsync(cancellationToken)
            ?? new ModGroup(Guid.NewGuid(), Loc.T("Пакет клиентских модов"), PackageDescription,
                string.Empty, string.Empty, DateTimeOffset.UtcNow, []);
        if (package.Entries.Any(existing => SameProject(existing, entry)))
        {
            return false;
        }

        // The stored entry has its version blanked, is enabled by default and is not required,
        // whatever the caller passed.
        await groups.SaveGroupAsync(package with
        {
            Entries = [.. package.Entries, entry with { Version = string.Empty, EnabledByDefault = true, Required = false }],
        }, cancellationToken);
        return true;
    }

    /// <summary>
    /// Does nothing when there is no package group. Every entry with the same source and project id
    /// is dropped.
    /// </summary>
    public async Task RemoveFromPackageAsync(ModGroupEntry entry, CancellationToken cancellationToken)
    {
        ModGroup? package = await PackageGroupAsync(cancellationToken);
        if (package is not null)
        {
            await groups.SaveGroupAsync(package with
            {
                Entries = [.. package.Entries.Where(existing => !SameProject(existing, entry))],
            }, cancellationToken);
        }
    }

    // Пакет проверяется целиком и параллельно: у каждого мода своя причина отказа.
    public async Task<IReadOnlyList<(ModGroupEntry Entry, string? Reason)>> CheckPackageAsync(string minecraftVersion, string loader,
        string directory, bool check, CancellationToken cancellationToken)
    {
        IReadOnlyList<ModGroupEntry> package = await GetPackageAsync(cancellationToken);
        // Without a check or a resolver, each entry comes back with a null reason, which means it
        // is accepted.
        if (!check || resolver is null)
        {
            return package.Select(entry => (entry, (string?)null)).ToArray();
        }

        // Each entry is resolved on its own and the results are awaited together, so the output
        // keeps the package order.
        return await Task.WhenAll(package.Select(async entry =>
        {
            try
            {
                // The entry is forced to required, so the resolver reports its problems as
                // required ones.
                ModDependencyResolveResult result = await resolver.ResolveAsync(new ModDependencyResolveRequest(
                    minecraftVersion,
                    loader,
                    directory,
                    [entry with { Required = true }], false, false), cancellationToken);
                // An incomplete result gives the first required problem's reason, or a generic
                // no-version message when there is none.
                string? reason = result.IsComplete
                    ? null
                    : result.Problems?.FirstOrDefault(problem => problem.Required)?.Reason
                      ?? Loc.T("нет версии для этой сборки.");
                return (entry, reason);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                // Network failures and cancellations are turned into a reason instead of failing
                // the whole package check.
                return (entry, (string?)Loc.T("не удалось проверить — нет связи с каталогом модов."));
            }
        }));
    }

    public TimeSpan OptimizationCheckTimeout { get; init; }

    // Для каждой роли оптимизации — один кандидат: первый подходящий мод или
    // причина, по которой не подошёл ни один. Проверка ограничена по времени.
    public async Task<IReadOnlyList<OptimizationCandidate>> CheckOptimizationAsync(string minecraftVersion, string loader,
        string? directory, IReadOnlyList<ModGroupEntry> existing, CancellationToken cancellationToken)
    {
        // Reading the taken mods lists the mods folder on disk, so it runs on the thread pool.
        TakenMods taken = await Task.Run(() => TakenMods.Read(existing, directory), cancellationToken);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One linked timeout is shared by all roles, so the timeout limits the whole check, not
        // each role. The caller's token still cancels it too.
        timeout.CancelAfter(OptimizationCheckTimeout);
        // A null directory gives no player files, and the resolver is handed the temp path
        // instead.
        return await Task.WhenAll(OptimizationSet.Roles.Select(role => CheckRoleAsync(role, minecraftVersion, loader,
            directory ?? Path.GetTempPath(), taken, timeout.Token, cancellationToken)));
    }

    /// <summary>
    /// A role is a list of alternative mods, and the result is a single candidate for the role. For
    /// example, with role [X, Y], where X conflicts and Y resolves, Y is returned with no reason.
    /// If both fail, X is returned with its own reason.
    /// </summary>
    private async Task<OptimizationCandidate> CheckRoleAsync(IReadOnlyList<OptimizationMod> role, string minecraftVersion,
        string loader, string directory, TakenMods taken, CancellationToken limited, CancellationToken cancellationToken)
    {
        // If any alternative is already in the build, that one is returned as already present and
        // nothing is resolved.
        if (role.FirstOrDefault(taken.Has) is { } present)
        {
            return Result(present, Loc.T("уже есть в сборке."));
        }

        // Only the loader is checked here. Whether a version exists for the game version is left
        // to the resolver.
        OptimizationMod[] supported = role.Where(mod => mod.Supports(loader)).ToArray();
        if (supported.Length == 0)
        {
            return Result(role[0], Loc.T("нет версии для этой версии игры и загрузчика"));
        }

        (OptimizationMod Mod, string Reason)? first = null;
        foreach (OptimizationMod mod in supported)
        {
            // A conflict with a mod already in the build rules the candidate out without asking
            // the resolver.
            string? conflict = taken.ConflictOf(mod);
            string? reason = conflict is not null
                ? Loc.F("несовместим с «{0}», который уже есть в сборке.", conflict)
                : await WhyNotInstallableAsync(ToEntry(mod), minecraftVersion, loader, directory, taken, limited, cancellationToken);
            if (reason is null)
            {
                return Result(mod, null);
            }

            // Only the first failure is kept, so the reason reported belongs to the earliest
            // supported alternative.
            first ??= (mod, reason);
        }

        return Result(first!.Value.Mod, first.Value.Reason);
    }

    /// <summary>
    /// Returns null when the mod can be installed. The resolver runs under the limited token, while
    /// the caller's own token decides how a cancellation is treated.
    /// </summary>
    private async Task<string?> WhyNotInstallableAsync(ModGroupEntry entry, string minecraftVersion, string loader,
        string directory, TakenMods taken, CancellationToken limited, CancellationToken cancellationToken)
    {
        if (resolver is null)
        {
            return null;
        }

        try
        {
            // The resolver is given the timeout token, so a slow catalog ends here and not in the
            // caller.
            ModDependencyResolveResult result = await resolver.ResolveAsync(new ModDependencyResolveRequest(
                minecraftVersion,
                loader,
                directory,
                [entry with { Required = true }], false, false), limited);
            if (!result.IsComplete)
            {
                return result.Problems?.FirstOrDefault(problem => problem.Required)?.Reason
                       ?? Loc.T("нет версии для этой сборки.");
            }

            // Файл того же мода другой версии, уже лежащий в сборке, помешал бы новому.
            ModFilePlan? clash = result.Files.FirstOrDefault(file => !taken.HasProject(file.ProjectId) && taken.HasFile(file.FileName));
            // A clash is a planned file whose project is not in the build but whose derived mod
            // name already is, for example a hand-placed jar of another version.
            return clash is not null
                ? Loc.F("нужен файл «{0}», а в сборке уже есть другая версия этого мода.", clash.FileName)
                : null;
        }
        catch (Exception exception) when (exception is HttpRequestException
                                          || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // This catches a timeout, which is a cancellation while the caller's token is not
            // cancelled. A real cancellation by the caller propagates.
            return Loc.T("не удалось проверить — нет связи с каталогом модов.");
        }
    }

    // Метка оптимизации хранит только те моды, которых в сборке до этого не было,
    // чтобы снятие оптимизации не убрало моды, добавленные игроком.
    public async Task<GameInstanceProfile> AddOptimizationAsync(GameInstanceProfile profile, IReadOnlyList<ModGroupEntry> entries,
        CancellationToken cancellationToken)
    {
        // A snapshot of the own-group entries taken before adding, used below to tell new mods
        // from ones the player already had.
        ModGroupEntry[] before = (await GetEntriesAsync(profile, cancellationToken))
            .Where(entry => entry.IsOwn).Select(entry => entry.Entry).ToArray();
        // The profile is reassigned each time, so after the first add creates and links the own
        // group, later adds find it.
        foreach (ModGroupEntry entry in entries)
        {
            profile = await AddAsync(profile, entry, cancellationToken);
        }

        // For example, if the build already holds A and the entries are A and B, only B's id joins
        // the mark.
        IEnumerable<string> added = entries.Where(entry => !before.Any(existing => SameProject(existing, entry)))
            .Select(entry => entry.ProjectId);
        // The union ignores case, so re-adding a mod does not duplicate its id in the mark.
        return await SaveOptimizationMarkAsync(profile,
            OptimizationMark(profile).Union(added, StringComparer.OrdinalIgnoreCase).ToArray(), cancellationToken);
    }

    /// <summary>
    /// Returns only own-group entries whose project id is listed in the mark, compared without
    /// regard to case. An empty mark returns nothing at once.
    /// </summary>
    public async Task<IReadOnlyList<ModGroupEntry>> GetOptimizationEntriesAsync(GameInstanceProfile profile, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> mark = OptimizationMark(profile);
        if (mark.Count == 0)
        {
            return [];
        }

        return (await GetEntriesAsync(profile, cancellationToken))
            .Where(entry => entry.IsOwn && mark.Contains(entry.Entry.ProjectId, StringComparer.OrdinalIgnoreCase))
            .Select(entry => entry.Entry).ToArray();
    }

    public async Task<GameInstanceProfile> RemoveOptimizationAsync(GameInstanceProfile profile, CancellationToken cancellationToken)
    {
        // Each removal takes its own backup through RemoveAsync before the group is saved.
        foreach (ModGroupEntry entry in await GetOptimizationEntriesAsync(profile, cancellationToken))
        {
            profile = await RemoveAsync(profile, entry, cancellationToken);
        }

        // The mark is cleared even if some marked ids no longer match any entry.
        return await SaveOptimizationMarkAsync(profile, [], cancellationToken);
    }

    /// <summary>
    /// Blank items and surrounding spaces are dropped, so "a, ,b" reads as [a, b].
    /// </summary>
    private static IReadOnlyList<string> OptimizationMark(GameInstanceProfile profile)
        => profile.Metadata.TryGetValue(OptimizationKey, out string? mark)
            ? mark.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [];

    private async Task<GameInstanceProfile> SaveOptimizationMarkAsync(GameInstanceProfile profile, IReadOnlyList<string> mark,
        CancellationToken cancellationToken)
    {
        // The metadata is copied, so the caller's profile keeps its original dictionary.
        Dictionary<string, string> values = new(profile.Metadata);
        // An empty mark deletes the key instead of storing an empty string.
        if (mark.Count == 0)
        {
            values.Remove(OptimizationKey);
        }
        else
        {
            values[OptimizationKey] = string.Join(',', mark);
        }

        GameInstanceProfile updated = profile with { Metadata = values };
        await instances.SaveAsync(updated, cancellationToken);
        return updated;
    }

    /// <summary>
    /// The package is the first group whose description matches exactly.
    /// </summary>
    private async Task<ModGroup?> PackageGroupAsync(CancellationToken cancellationToken)
        => (await groups.GetGroupsAsync(cancellationToken))
            .FirstOrDefault(group => string.Equals(group.Description, PackageDescription, StringComparison.Ordinal));

    /// <summary>
    /// Returns a reason why mods cannot be added to this instance, or null. The loader is checked
    /// before the directory.
    /// </summary>
    public static string? RefusalFor(GameInstance instance)
    {
        // Surrounding whitespace and case are ignored, so " Vanilla " is refused too.
        if (string.IsNullOrWhiteSpace(instance.Loader)
            || string.Equals(instance.Loader.Trim(), "vanilla", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("в сборку без загрузчика (Vanilla) моды не ставятся — создайте сборку Fabric, Quilt, Forge или NeoForge.");
        }

        // Builds whose directory contains this marker have their contents set by the server.
        if (instance.Directory.Contains("ft-server-", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("состав сборки сервера CalbeTia задаёт сервер.");
        }

        return null;
    }

    // Причину отказа отдаёт нижний резолвер — он один знает, почему версия
    // не доходит, а здесь её переписывать было бы только терять информацию.
    // Сначала отказ по самой сборке, потом резолвер.
    public async Task<string?> CheckAsync(GameInstanceProfile profile, ModGroupEntry entry, CancellationToken cancellationToken)
    {
        if (RefusalFor(profile.Instance) is { } refusal)
        {
            return refusal;
        }

        if (resolver is null)
        {
            return null;
        }

        // Without an instance refusal, the single entry is resolved as required against the
        // instance's version, loader and directory.
        ModDependencyResolveResult result = await resolver.ResolveAsync(new ModDependencyResolveRequest(
            profile.Instance.MinecraftVersion,
            profile.Instance.Loader,
            profile.Instance.Directory,
            [entry with { Required = true }], false, false), cancellationToken);
        // The fallback message names the game version and the loader.
        return result.IsComplete
            ? null
            : result.Problems?.FirstOrDefault(problem => problem.Required)?.Reason
              ?? Loc.F("нет версии для Minecraft {0} и {1}.", profile.Instance.MinecraftVersion, profile.Instance.Loader);
    }

    /// <summary>
    /// Collects entries from every group listed on the profile. Each entry is tagged with its group
    /// and with whether that group is the own group.
    /// </summary>
    public async Task<IReadOnlyList<BuildModEntry>> GetEntriesAsync(GameInstanceProfile profile, CancellationToken cancellationToken)
    {
        IReadOnlyList<ModGroup> all = await groups.GetGroupsAsync(cancellationToken);
        Guid? own = OwnGroupId(profile);
        List<BuildModEntry> result = [];
        foreach (string id in profile.ModGroupIds)
        {
            // Ids that do not parse, or that name a missing group, are skipped.
            ModGroup? group = Guid.TryParse(id, out Guid groupId) ? all.FirstOrDefault(e => e.Id == groupId) : null;
            if (group is not null)
            {
                result.AddRange(group.Entries.Select(entry => new BuildModEntry(entry, group.Id, group.Name, group.Id == own)));
            }
        }

        // Own-group entries come first, then all entries are sorted by name in the current
        // culture, ignoring case.
        return result.OrderByDescending(entry => entry.IsOwn)
            .ThenBy(entry => entry.Entry.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    // Мод уже в сборке, если совпадает проект или если лежащий в сборке
    // jar-файл назван так же, как мод (по имени или slug).
    public static bool Contains(IEnumerable<BuildModEntry> entries, ModGroupEntry entry, string? slug = null)
        => entries.Any(existing => SameProject(existing.Entry, entry) || SameFile(existing.Entry, entry, slug));

    /// <summary>
    /// Matches a hand-placed jar recorded as an entry against a catalog mod by normalized name or
    /// slug.
    /// </summary>
    private static bool SameFile(ModGroupEntry existing, ModGroupEntry entry, string? slug)
    {
        // Only applies when the existing entry's id is a jar file name and the candidate's id
        // contains no '/'.
        if (!existing.ProjectId.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || entry.ProjectId.Contains('/'))
        {
            return false;
        }

        string file = FileModName(existing.ProjectId);
        // An empty derived name never matches, so a jar named only with version numbers is not
        // treated as a match.
        return file.Length > 0 && (file == Letters(entry.Name) || (slug is not null && file == Letters(slug)));
    }

    // Игрок кладёт файлы «как есть» — «Sodium-fabric-0.8.10-mc1.21.11.jar».
    // Имя мода — слова до первой версии, без слов загрузчика после первого.
    internal static string FileModName(string path)
        => Letters(string.Concat(Path.GetFileNameWithoutExtension(path)
            .Split(['-', '_', '+', ' ', '.'], StringSplitOptions.RemoveEmptyEntries)
            .TakeWhile(word => !char.IsDigit(word[0])
                               && (word.Length <= 1 || word[0] is not ('V' or 'v') || !char.IsDigit(word[1]))
                               && (word.Length <= 2 || !word.StartsWith("mc", StringComparison.OrdinalIgnoreCase)
                                   || !char.IsDigit(word[2])))
            .Where((word, index) => index == 0 || !LoaderWords.Contains(word))));

    /// <summary>
    /// Loader words are removed after the first word, never from the first. For example,
    /// "Sodium-fabric-0.8.10-mc1.21.11" splits into Sodium, fabric, 0, and so on. It stops at "0",
    /// drops "fabric" and gives "sodium".
    /// </summary>
    private static readonly HashSet<string> LoaderWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "fabric", "forge", "neoforge", "quilt", "mc",
    };

    /// <summary>
    /// Keeps only letters and digits and lowercases them, so "Sodium Extra" becomes "sodiumextra".
    /// </summary>
    private static string Letters(string text) => new string([.. text.Where(char.IsLetterOrDigit)]).ToLowerInvariant();

    /// <summary>
    /// A snapshot of what the build already holds: project ids, plus normalized mod names mapped to
    /// a name for display.
    /// </summary>
    private sealed class TakenMods
    {
        /// <summary>
        /// Project ids are compared without regard to case.
        /// </summary>
        private readonly HashSet<string> projects = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are already normalized by Letters or FileModName, so an ordinal comparison is
        /// enough.
        /// </summary>
        private readonly Dictionary<string, string> names = new(StringComparer.Ordinal);

        public static TakenMods Read(IReadOnlyList<ModGroupEntry> existing, string? directory)
        {
            TakenMods taken = new();
            foreach (ModGroupEntry entry in existing)
            {
                taken.projects.Add(entry.ProjectId);
                // Jar entries are keyed by the name derived from the file. Other entries are keyed
                // by their normalized display name. TryAdd keeps the first display name when two
                // keys are the same.
                _ = taken.names.TryAdd(entry.ProjectId.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                    ? FileModName(entry.ProjectId)
                    : Letters(entry.Name), entry.Name);
            }

            // Файлы, положенные игроком вручную (их нет в журнале лаунчера),
            // тоже занимают имя мода.
            foreach (string file in PlayerFiles(directory))
            {
                // The value shown for a player file is its file name, which is what conflict
                // messages display.
                _ = taken.names.TryAdd(FileModName(file), Path.GetFileName(file));
            }

            return taken;
        }

        /// <summary>
        /// Lists the jars in the mods subfolder that the launcher's ledger does not record.
        /// </summary>
        private static IReadOnlyList<string> PlayerFiles(string? directory)
        {
            if (directory is null)
            {
                return [];
            }

            try
            {
                string folder = Path.Combine(directory, "mods");
                if (!Directory.Exists(folder))
                {
                    return [];
                }

                // The ledger is compared by bare file name, ignoring case.
                HashSet<string> launcher = InstalledModsLedger.Read(directory)
                    .Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase)!;
                // The search is not recursive. Only jars directly in the mods folder are counted.
                return Directory.GetFiles(folder, "*.jar").Where(file => !launcher.Contains(Path.GetFileName(file))).ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }

        public bool HasProject(string projectId) => projects.Contains(projectId);

        /// <summary>
        /// The file name is reduced the same way as stored names, so differing versions of one mod
        /// match.
        /// </summary>
        public bool HasFile(string fileName) => names.ContainsKey(FileModName(fileName));

        // Тот же мод может быть записан под другим именем: проверяем и проект,
        // и slug, и имя.
        public bool Has(OptimizationMod mod)
            => projects.Contains(mod.ProjectId) || projects.Contains(mod.Slug)
               || names.ContainsKey(Letters(mod.Name)) || names.ContainsKey(Letters(mod.Slug));

        /// <summary>
        /// Returns the display name of the first conflicting mod that is present, or null.
        /// </summary>
        public string? ConflictOf(OptimizationMod mod)
            => mod.ConflictsWith.Select(conflict => names.GetValueOrDefault(Letters(conflict))).FirstOrDefault(name => name is not null);
    }

    /// <summary>
    /// A candidate is preselected only when it has no reason and its mod is marked as selected by
    /// default.
    /// </summary>
    internal static OptimizationCandidate Result(OptimizationMod mod, string? reason)
        => new(ToEntry(mod), Purpose(mod.Role), reason, reason is null && mod.SelectedByDefault);

    /// <summary>
    /// Builds a Modrinth mod entry with an empty version from the optimization mod's project id and
    /// name.
    /// </summary>
    private static ModGroupEntry ToEntry(OptimizationMod mod)
        => new(mod.ProjectId, ModSourceKind.Modrinth, LauncherContentType.Mod, mod.Name, string.Empty, true, false);

    // Несколько карточек делят оптимизации — их соответствие списку написано
    // только здесь, и та же строка из двух мест расходилась бы по переносу.
    private static string Purpose(string role) => role switch
    {
        "render" => Loc.T("Быстрая отрисовка мира: заметно больше FPS."),
        "logic" => Loc.T("Быстрая логика игры: меньше нагрузка на процессор."),
        "memory" => Loc.T("Меньше расход оперативной памяти."),
        "startup" => Loc.T("Быстрее запуск и загрузка миров."),
        "interface" => Loc.T("Быстрее отрисовка текста и интерфейса."),
        "entities" => Loc.T("Не рисует существ, которых не видно: больше FPS в толпе."),
        _ => string.Empty,
    };

    // Мод пишется в родную группу сборки; если её ещё нет, она создаётся
    // и привязывается к сборке.
    public async Task<GameInstanceProfile> AddAsync(GameInstanceProfile profile, ModGroupEntry entry, CancellationToken cancellationToken)
    {
        // Unlike CheckAsync, a refusal here throws, with the reason in the message.
        if (RefusalFor(profile.Instance) is { } refusal)
        {
            throw new InvalidOperationException(Loc.T("Мод не добавлен: ") + refusal);
        }

        IReadOnlyList<ModGroup> all = await groups.GetGroupsAsync(cancellationToken);
        Guid? id = OwnGroupId(profile);
        // A stale id in the metadata, pointing at a group that no longer exists, is handled like
        // having no group.
        ModGroup? own = id is null ? null : all.FirstOrDefault(group => group.Id == id);
        // A new group takes the instance's game version and loader.
        own ??= new ModGroup(Guid.NewGuid(), Loc.F("Моды сборки «{0}»", profile.Instance.Name), OwnGroupDescription,
            profile.Instance.MinecraftVersion, profile.Instance.Loader, DateTimeOffset.UtcNow, []);
        // Adding the same project twice leaves the group as it is, but the group is still saved
        // and linked.
        if (!own.Entries.Any(existing => SameProject(existing, entry)))
        {
            own = own with { Entries = [.. own.Entries, entry with { EnabledByDefault = true }] };
        }

        // The group is saved before the profile is linked, so the profile never points at a group
        // that was not written.
        await groups.SaveGroupAsync(own, cancellationToken);
        return await LinkAsync(profile, own.Id, cancellationToken);
    }

    // Убирает мод из родной группы сборки.
    public async Task<GameInstanceProfile> RemoveAsync(GameInstanceProfile profile, ModGroupEntry entry, CancellationToken cancellationToken)
    {
        // With no own-group id, or no group for it, the profile comes back unchanged and no backup
        // is made.
        if (OwnGroupId(profile) is not { } id
            || await groups.GetGroupsAsync(cancellationToken) is var all
            && all.FirstOrDefault(group => group.Id == id) is not { } own)
        {
            return profile;
        }

        // Снимок модов перед изменением состава.
        await BackupBeforeAsync(profile, cancellationToken);
        // The profile itself does not change, because the membership lives in the group.
        await groups.SaveGroupAsync(own with
        {
            Entries = [.. own.Entries.Where(existing => !SameProject(existing, entry))],
        }, cancellationToken);
        return profile;
    }

    // Отсоединяет группу от сборки; саму группу не удаляет — её могут делить
    // другие сборки.
    public async Task<GameInstanceProfile> DetachGroupAsync(GameInstanceProfile profile, Guid groupId, CancellationToken cancellationToken)
    {
        // Ids are compared as strings without regard to case. The own-group metadata key is not
        // touched here.
        GameInstanceProfile updated = profile with
        {
            ModGroupIds = profile.ModGroupIds.Where(id => !string.Equals(id, groupId.ToString(), StringComparison.OrdinalIgnoreCase)).ToArray(),
        };

        // Снимок модов перед тем, как профиль перестанет показывать группу.
        await BackupBeforeAsync(profile, cancellationToken);
        // The backup above uses the profile before the change, so it captures mods that still
        // include the group.
        await instances.SaveAsync(updated, cancellationToken);
        return updated;
    }

    /// <summary>
    /// The listed file and state errors are swallowed, so a failed backup does not block the mod
    /// change.
    /// </summary>
    private async Task BackupBeforeAsync(GameInstanceProfile profile, CancellationToken cancellationToken)
    {
        if (backups is null)
        {
            return;
        }

        try
        {
            // `mods`, а не `all`: это точка, до которой возвращают именно моды.
            await backups.CreateAsync(profile.Instance.Id,
                profile.Instance.Directory, "mods", TimeSpan.FromMinutes(30), cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    // Создаёт сборку и сразу добавляет выбранные моды в её родную группу.
    public async Task<GameInstanceProfile> CreateBuildAsync(string name, string minecraftVersion, string loader,
        IReadOnlyList<ModGroupEntry> entries, CancellationToken cancellationToken)
    {
        // The loader is lowercased before the instance is created.
        GameInstanceProfile profile = await instances.CreateAsync(new(
            name, minecraftVersion, loader.ToLowerInvariant(), null, new(null), []), cancellationToken);
        foreach (ModGroupEntry entry in entries)
        {
            // The reassigned profile carries the own-group link created by the first add.
            profile = await AddAsync(profile, entry, cancellationToken);
        }

        return profile;
    }

    // Привязывает группу к сборке как родную; если она уже привязана и
    // помечена, профиль не пересохраняется.
    private async Task<GameInstanceProfile> LinkAsync(GameInstanceProfile profile, Guid groupId, CancellationToken cancellationToken)
    {
        // The comparison below is on this string form of the Guid.
        string id = groupId.ToString();
        Dictionary<string, string> values = new(profile.Metadata)
        {
            [GroupKey] = id,
        };
        // The same list instance is kept when the id is already present, which is what the
        // ReferenceEquals check below relies on.
        IReadOnlyList<string> ids = profile.ModGroupIds.Contains(id, StringComparer.OrdinalIgnoreCase)
            ? profile.ModGroupIds : [.. profile.ModGroupIds, id];
        // Saving is skipped only when the id was already listed and the metadata already names
        // this group.
        if (ReferenceEquals(ids, profile.ModGroupIds) && profile.Metadata.TryGetValue(GroupKey, out string? markedGroup) && markedGroup == id)
        {
            return profile;
        }

        GameInstanceProfile updated = profile with { ModGroupIds = ids, Metadata = values };
        await instances.SaveAsync(updated, cancellationToken);
        return updated;
    }

    /// <summary>
    /// Returns null when the key is absent or its value is not a Guid.
    /// </summary>
    private static Guid? OwnGroupId(GameInstanceProfile profile)
        => profile.Metadata.TryGetValue(GroupKey, out string? id) && Guid.TryParse(id, out Guid groupId) ? groupId : null;

    /// <summary>
    /// Both the source and the project id must match. Ids are compared without regard to case.
    /// </summary>
    private static bool SameProject(ModGroupEntry left, ModGroupEntry right)
        => left.Source == right.Source && string.Equals(left.ProjectId, right.ProjectId, StringComparison.OrdinalIgnoreCase);
}
