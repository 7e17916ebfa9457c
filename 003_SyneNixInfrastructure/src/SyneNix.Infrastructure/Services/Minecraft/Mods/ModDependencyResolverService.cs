/*
 * Resolves a build's mod list against Modrinth and installs the result. ResolveAsync walks each
 * catalog entry and its dependencies depth-first through one shared Walk. Picks collect in Pending
 * for each entry and move into Files only when that entry, and everything it needs, resolved
 * without failure or conflict, so one broken entry drops just its own subtree. InstallAsync
 * resolves, refuses an incomplete result, downloads each file whose hash does not match, and
 * passes the installed set to the ledger. Every catalog call goes through GetAsync, which uses the
 * configured API base and an optional token.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.Http;

namespace SyneNix.Infrastructure.Services.Minecraft.Mods;

/// <summary>
/// Подбирает файлы модов сборки в каталоге Modrinth: новейшая версия под загрузчик и версию игры, её обязательные
/// зависимости (и необязательные по запросу) — рекурсивно, один файл на проект. Установка кладёт проверенные по
/// хешу файлы в папку модов и через <see cref="InstalledModsLedger"/> убирает прежние файлы лаунчера, которых в
/// новом наборе нет; файлы, положенные игроком, не трогаются.
/// </summary>
public sealed class ModDependencyResolverService : IModDependencyResolverService
{
    /// <summary>
    /// Snake-case naming maps fields such as project_id and version_number onto the records at the
    /// end of the class.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;

    public ModDependencyResolverService(HttpClient httpClient, ISettingsService settingsService)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
    }

    public async Task<ModDependencyResolveResult> ResolveAsync(ModDependencyResolveRequest request, CancellationToken cancellationToken)
    {
        // One Walk is shared by all entries, so a project picked for an earlier entry is neither
        // fetched nor added again for a later one.
        Walk walk = new(await settingsService.LoadAsync(cancellationToken), request);
        List<ModResolutionProblem> problems = [];
        foreach (ModGroupEntry entry in request.Entries)
        {
            // Файл, положенный игроком, уже лежит в сборке — в каталоге его нет.
            if (entry.ProjectId.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Entries from other sources are reported as problems, carrying the entry's own
            // Required flag, and are not walked.
            if (entry.Source is not (ModSourceKind.Modrinth or ModSourceKind.CalbeTia))
            {
                problems.Add(new(entry.ProjectId, entry.Name, entry.Required,
                    Loc.F("«{0}»: моды из источника {1} лаунчер не устанавливает.", entry.Name, entry.Source)));
                continue;
            }

            // Pending and Failures are cleared for each entry, while Files, Aliases and Warnings
            // carry over between entries.
            walk.Pending.Clear();
            walk.Failures.Clear();
            // The entry starts as required with no requiredBy. Its failures therefore go to
            // Failures, and its plan keeps the entry's source and content type.
            await VisitAsync(walk, entry, entry.ProjectId, entry.Name, entry.Version, null, true, cancellationToken);
            // Conflicts are checked after the whole subtree is picked, so incompatibilities
            // brought in by new dependencies are found too.
            AddConflicts(walk, entry);

            // Мод, которому чего-то не хватает, не ставится вовсе — вместе со своими зависимостями.
            if (walk.Failures.Count > 0)
            {
                problems.AddRange(walk.Failures);
                continue;
            }

            // Only here do the picks become final, and a later entry then finds them through Has
            // and skips them.
            foreach ((string id, Picked picked) in walk.Pending)
            {
                walk.Files[id] = picked;
            }
        }

        // Warnings collect across all entries, including entries whose picks were dropped.
        return new ModDependencyResolveResult([.. walk.Files.Values.Select(picked => picked.Plan)], walk.Warnings, problems);
    }

    public async Task<ModInstallResult> InstallAsync(ModDependencyResolveRequest request, IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        ModDependencyResolveResult resolved = await ResolveAsync(request, cancellationToken);
        IReadOnlyList<ModResolutionProblem> problems = resolved.Problems ?? [];
        // Nothing is downloaded when the result is not complete, and the message lists only the
        // reasons of required problems.
        if (!resolved.IsComplete)
        {
            throw new InvalidOperationException(Loc.F("Моды не установлены: {0}",
                string.Join(" ", problems.Where(problem => problem.Required).Select(problem => problem.Reason))));
        }

        // The folder is created and passed to the guard before any file is written.
        string target = Path.GetFullPath(request.TargetDirectory);
        Directory.CreateDirectory(target);
        InstanceRootGuard.EnsureNoReparsePoints(target);
        List<string> installed = [];
        progress.Report(0);
        foreach (ModFilePlan file in resolved.Files)
        {
            // File names come from the catalog, so each one is checked before a path is built from
            // it.
            if (!InstanceRootGuard.IsSafeFolderName(file.FileName))
            {
                throw new InvalidDataException(Loc.F("Недопустимое имя файла мода: «{0}».", file.FileName));
            }

            string path = InstanceRootGuard.SafeChildPath(target, file.FileName);
            // An existing file whose hash matches is kept without a download, unless
            // ForceRedownload is set.
            if (request.ForceRedownload || !await MatchesAsync(path, file, cancellationToken))
            {
                await DownloadAsync(file, path, cancellationToken);
            }

            installed.Add(path);
            // Progress is the fraction of files done, so the third of four files reports 0.75.
            progress.Report((double)installed.Count / resolved.Files.Count);
        }

        // This runs only after every file is in place. An exception above skips it, so the old
        // launcher files stay where they are.
        QuarantineSuperseded(target, installed);
        // Optional problems do not block the install. Their reasons are appended to the warnings
        // and the problems are returned as skipped.
        ModResolutionProblem[] skipped = [.. problems.Where(problem => !problem.Required)];
        return new ModInstallResult([.. installed.Select(path => Path.GetFileName(path))],
            [.. resolved.Warnings, .. skipped.Select(problem => problem.Reason)], skipped);
    }

    // requiredBy — имя мода, которому нужна эта зависимость; null для мода из списка сборки.
    private async Task VisitAsync(Walk walk, ModGroupEntry root, string key, string? name, string? pinned, string? requiredBy,
        bool required, CancellationToken cancellationToken)
    {
        // Has resolves the key through Aliases, so a key seen before stops here without an HTTP
        // call. A cycle between dependencies also ends here, because the parent is already in
        // Pending.
        if (walk.Has(key))
        {
            return;
        }

        string escaped = Uri.EscapeDataString(key);
        // The project title is fetched only when no name is given, as happens for dependencies. A
        // missing project falls back to the key.
        name ??= (await GetAsync<ModrinthProject>(walk.Settings, "project/" + escaped, cancellationToken))?.Title ?? key;
        // Loaders and game version are sent as URL-escaped JSON arrays. For a quilt request,
        // loaders becomes ["quilt","fabric"].
        List<ModrinthVersion>? versions = await GetAsync<List<ModrinthVersion>>(walk.Settings,
            $"project/{escaped}/version?loaders={Query(walk.Loaders)}&game_versions={Query([walk.Request.MinecraftVersion])}", cancellationToken);
        // Versions without a usable file are dropped. The first remaining version is taken unless
        // a pin matches one's id or version number, so the catalog's order decides the default.
        ModrinthVersion[] fitting = [.. (versions ?? []).Where(version => FileOf(version) is not null)];
        ModrinthVersion? chosen = fitting.FirstOrDefault(version => !string.IsNullOrEmpty(pinned) && (version.Id == pinned || version.VersionNumber == pinned))
                                  ?? fitting.FirstOrDefault();
        if (chosen is null)
        {
            // A 404 gives null versions and the not-in-catalog reason. An empty or unusable list
            // gives the version-mismatch reason.
            string why = versions is null
                ? Loc.T("нет в каталоге Modrinth.")
                : Loc.F("нет версии для Minecraft {0} и {1}.", walk.Request.MinecraftVersion, walk.Request.Loader);
            string reason = requiredBy is null ? Loc.F("«{0}»: {1}", name, why) : Loc.F("«{0}» требует «{1}»: {2}", requiredBy, name, why);
            // A required failure blocks the whole entry and keeps the root's Required flag. An
            // optional dependency that cannot be found only adds a warning.
            if (required)
            {
                walk.Failures.Add(new(key, name, root.Required, reason));
            }
            else
            {
                walk.Warnings.Add(reason);
            }

            return;
        }

        string id = chosen.ProjectId;
        // Both the requested key and the project id map to the id, so a later request in either
        // form is caught by Has.
        walk.Aliases[key] = id;
        walk.Aliases[id] = id;
        // A different key, such as a slug, can lead to an id that is already picked, and its alias
        // is still recorded before returning.
        if (walk.Files.ContainsKey(id) || walk.Pending.ContainsKey(id))
        {
            return;
        }

        List<(string Id, string? Pinned, bool Required)> dependencies = [];
        foreach (ModrinthDependency dependency in chosen.Dependencies ?? [])
        {
            // Only required dependencies are followed, plus optional ones when
            // IncludeOptionalDependencies is set. Incompatible and other types are not walked.
            bool needed = dependency.DependencyType == "required";
            if (!needed && (dependency.DependencyType != "optional" || !walk.Request.IncludeOptionalDependencies))
            {
                continue;
            }

            // A dependency given only by version id costs an extra request to learn its project.
            // If neither id is known, the dependency is dropped.
            string? dependencyId = dependency.ProjectId ?? (dependency.VersionId is { } versionId
                ? (await GetAsync<ModrinthVersion>(walk.Settings, "version/" + Uri.EscapeDataString(versionId), cancellationToken))?.ProjectId
                : null);
            if (dependencyId is not null)
            {
                // The dependency's version id is kept as its pin, so the walk prefers that exact
                // version.
                dependencies.Add((dependencyId, dependency.VersionId, needed));
            }
        }

        // FileOf returned a file for chosen above, and its Hashes is non-null because FileOf
        // requires at least one hash.
        ModrinthFile file = FileOf(chosen)!;
        // The pick enters Pending before its dependencies are visited, which is what stops cycles.
        // Dependencies take Modrinth as source and Mod as type. The plan is required only when the
        // root entry and the whole path to it are required. Incompatible project ids are kept for
        // AddConflicts.
        walk.Pending[id] = new Picked(
            new ModFilePlan(
                id,
                requiredBy is null ? root.Source : ModSourceKind.Modrinth,
                requiredBy is null ? root.ContentType : LauncherContentType.Mod,
                name,
                chosen.VersionNumber,
                file.Filename,
                file.Url,
                file.Hashes!.Sha1,
                file.Hashes.Sha512,
                [.. dependencies.Select(dependency => dependency.Id)],
                root.Required && required),
            [.. (chosen.Dependencies ?? []).Where(dependency => dependency.DependencyType == "incompatible" && dependency.ProjectId is not null)
                .Select(dependency => dependency.ProjectId!)]);
        foreach ((string dependencyId, string? dependencyPin, bool needed) in dependencies)
        {
            // Requiredness narrows down the chain: an optional link makes everything below it
            // optional, so failures below it become warnings.
            await VisitAsync(walk, root, dependencyId, null, dependencyPin, name, required && needed, cancellationToken);
        }
    }

    // Несовместимость проверяется в обе стороны: новый мод против уже выбранных и выбранные против нового.
    private static void AddConflicts(Walk walk, ModGroupEntry root)
    {
        // Pending picks are checked against both Pending and Files, while Files picks are checked
        // only against Pending, so a clash between two earlier picks is not reported again. The
        // failure is recorded under the pick that declares the incompatibility.
        foreach (Picked picked in walk.Pending.Values.Concat(walk.Files.Values))
        {
            foreach (string other in picked.Incompatible)
            {
                Picked? clash = walk.Pending.GetValueOrDefault(other)
                                ?? (walk.Pending.ContainsKey(picked.Plan.ProjectId) ? walk.Files.GetValueOrDefault(other) : null);
                if (clash is not null)
                {
                    walk.Failures.Add(new(picked.Plan.ProjectId, picked.Plan.Name, root.Required,
                        Loc.F("«{0}» несовместим с «{1}».", picked.Plan.Name, clash.Plan.Name)));
                }
            }
        }
    }

    /// <summary>
    /// A 404 returns null so that callers treat the project or version as absent, and any other
    /// error status throws. The token, when set, is sent unchanged in the Authorization header.
    /// </summary>
    private async Task<T?> GetAsync<T>(LauncherSettings settings, string relative, CancellationToken cancellationToken)
        where T : class
    {
        using HttpRequestMessage message = new(HttpMethod.Get, ApiEndpoint.Build(settings.ModrinthApiBaseUrl, relative));
        if (!string.IsNullOrWhiteSpace(settings.ModrinthApiToken))
        {
            message.Headers.TryAddWithoutValidation("Authorization", settings.ModrinthApiToken);
        }

        using HttpResponseMessage response = await httpClient.SendAsync(message, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
    }

    // Файл пишется рядом под временным именем и занимает своё место, только если хеш совпал.
    private async Task DownloadAsync(ModFilePlan file, string path, CancellationToken cancellationToken)
    {
        // Only absolute http or https links are downloaded.
        if (!Uri.TryCreate(file.DownloadUrl, UriKind.Absolute, out Uri? url) || url.Scheme is not ("https" or "http"))
        {
            throw new InvalidDataException(Loc.F("У мода «{0}» неверная ссылка на файл.", file.Name));
        }

        // A unique .part name next to the target keeps a partial or mismatched download from
        // replacing a good file. The finally block deletes it on failure, and after a successful
        // Move it no longer exists.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
                // CreateNew fails if the name already exists rather than writing into another
                // file.
                await using FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await StallAwareCopy.CopyAsync(input, output, cancellationToken, StallTimeout);
            }

            if (!await MatchesAsync(temporary, file, cancellationToken))
            {
                throw new InvalidDataException(Loc.F("Файл «{0}» скачался с ошибкой: контрольная сумма не совпала, файл не установлен.",
                    file.FileName));
            }

            // A file of the same name is replaced only after the hash check has passed.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static async Task<bool> MatchesAsync(string path, ModFilePlan file, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        await using FileStream stream = File.OpenRead(path);
        // SHA-512 is used when the plan has it, otherwise SHA-1, and the lowercase hex digest is
        // compared case-insensitively with the stored value.
        byte[] hash = string.IsNullOrEmpty(file.Sha512)
            ? await SHA1.HashDataAsync(stream, cancellationToken)
            : await SHA512.HashDataAsync(stream, cancellationToken);
        return string.Equals(Convert.ToHexStringLower(hash), string.IsNullOrEmpty(file.Sha512) ? file.Sha1 : file.Sha512,
            StringComparison.OrdinalIgnoreCase);
    }

    // Журнал сборки помнит, что ставил лаунчер: прежние его файлы этой папки, которых нет в новом наборе
    // (старая версия того же мода, убранный мод), уходят в карантин; записи других папок сохраняются.
    private static void QuarantineSuperseded(string target, IReadOnlyList<string> installed)
    {
        // The ledger belongs to the instance, the parent of the target folder. Entries for this
        // folder are matched by the folder name plus a forward slash, such as mods/.
        string instance = Path.GetDirectoryName(target)!;
        string folder = Path.GetFileName(target) + "/";
        // Entries of other folders are passed back as kept, so reconciling this folder leaves
        // files recorded for other folders alone.
        IEnumerable<string> others = InstalledModsLedger.Read(instance)
            .Where(relative => !relative.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            .Select(relative => Path.Combine(instance, relative));
        InstalledModsLedger.Reconcile(instance, [.. installed, .. others], DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A file needs a URL, a file name and at least one hash, and primary files are preferred.
    /// </summary>
    private static ModrinthFile? FileOf(ModrinthVersion version)
        => (version.Files ?? [])
            .Where(file => !string.IsNullOrEmpty(file.Url) && !string.IsNullOrEmpty(file.Filename)
                           && (!string.IsNullOrEmpty(file.Hashes?.Sha1) || !string.IsNullOrEmpty(file.Hashes?.Sha512)))
            .OrderByDescending(file => file.Primary)
            .FirstOrDefault();

    private static string Query(IReadOnlyList<string> values) => Uri.EscapeDataString(JsonSerializer.Serialize(values));

    private sealed class Walk(LauncherSettings settings, ModDependencyResolveRequest request)
    {
        public LauncherSettings Settings { get; } = settings;

        public ModDependencyResolveRequest Request { get; } = request;

        // Quilt загружает и моды Fabric.
        public string[] Loaders { get; } = request.Loader.Trim().ToLowerInvariant() switch
        {
            "quilt" => ["quilt", "fabric"],
            var loader => [loader],
        };

        // Названный в запросе ключ (slug или id) → id проекта.
        public Dictionary<string, string> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Picks confirmed by earlier entries, keyed by project id case-insensitively.
        /// </summary>
        public Dictionary<string, Picked> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Picks of the entry being walked, which move to Files only if the entry ends without
        /// failures.
        /// </summary>
        public Dictionary<string, Picked> Pending { get; } = new(StringComparer.OrdinalIgnoreCase);

        public List<ModResolutionProblem> Failures { get; } = [];

        public List<string> Warnings { get; } = [];

        /// <summary>
        /// A key is known only when it was aliased and its id is picked. A key whose lookup failed
        /// is never aliased, so it is looked up again for each entry that names it.
        /// </summary>
        public bool Has(string key)
            => Aliases.TryGetValue(key, out string? id) && (Files.ContainsKey(id) || Pending.ContainsKey(id));
    }

    /// <summary>
    /// Incompatible holds the project ids that the chosen version declares incompatible.
    /// </summary>
    private sealed record Picked(ModFilePlan Plan, IReadOnlyList<string> Incompatible);

    private sealed record ModrinthProject(string Id, string Title);

    private sealed record ModrinthVersion(string Id, string ProjectId, string VersionNumber, List<ModrinthDependency>? Dependencies,
        List<ModrinthFile>? Files);

    private sealed record ModrinthDependency(string? VersionId, string? ProjectId, string DependencyType);

    private sealed record ModrinthFile(ModrinthHashes? Hashes, string Url, string Filename, bool Primary);

    private sealed record ModrinthHashes(string? Sha1, string? Sha512);
}
