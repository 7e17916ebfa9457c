/*
 * Searches Modrinth, CurseForge and Technic for launcher content, imports modpack files into a
 * ModGroup, and writes groups out as .ftpack.json files or short share codes. A search loads
 * settings once and queries Modrinth directly. CurseForge and Technic go through CollectAsync,
 * which turns their network or JSON failures into notices, and the merged list is sorted
 * afterwards. An import picks a format from the file extension or from marker entries in a zip,
 * checks the archive against size limits before any entry is read, and hands the matching entry to
 * a per-format reader. Rejections, unreadable metadata and network failures come back as a failed
 * result, not as an exception.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Security.Archives;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;

namespace SyneNix.Infrastructure.Services.Minecraft.Mods;

/// <summary>
/// The mod catalog: Modrinth search plus CurseForge and Technic when their keys are set; import of
/// .mrpack, CurseForge, Prism/MultiMC, Technic and .ftpack.json packs; export and share codes of a mod group.
/// </summary>
public sealed class ProductionModBrowserService : IModBrowserService
{
    /// <summary>
    /// Each source is asked for one page only, so a search returns at most 100 Modrinth and 50
    /// CurseForge hits.
    /// </summary>
    private const int ModrinthPageSize = 100;
    private const int CurseForgePageSize = 50;
    /// <summary>
    /// These names are reported as the detected format in import results and go into the
    /// description of imported groups.
    /// </summary>
    private const string MrpackFormat = "Modrinth .mrpack";
    private const string CurseForgeFormat = "CurseForge zip";
    private const string PrismFormat = "Prism/MultiMC zip";
    private const string TechnicFormat = "Technic zip";
    private const string FtPackFormat = "FT .ftpack.json";
    private const string FtPackExtension = ".ftpack.json";

    /// <summary>
    /// One set of limits is shared by the archive file check, the entry inspection, bounded
    /// metadata reads and the file-count caps.
    /// </summary>
    private static readonly ModpackImportLimits Limits = ModpackImportLimits.Default;
    /// <summary>
    /// Web defaults read camelCase JSON case-insensitively; used for CurseForge and Technic replies
    /// and for pack metadata files.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Maps lower-case loader ids to display names. It also tells loader entries apart from
    /// ordinary categories in Modrinth hits and decides which CurseForge loaders are accepted;
    /// lookups ignore case.
    /// </summary>
    private static readonly Dictionary<string, string> LoaderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["fabric"] = "Fabric",
        ["forge"] = "Forge",
        ["neoforge"] = "NeoForge",
        ["quilt"] = "Quilt",
    };

    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;

    public ProductionModBrowserService(HttpClient httpClient, ISettingsService settingsService)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
    }

    /// <summary>
    /// Runs the same search and drops the notices.
    /// </summary>
    public async Task<IReadOnlyList<ModSearchResult>> SearchAsync(ModSearchRequest request, CancellationToken cancellationToken)
        => (await SearchWithNoticesAsync(request, cancellationToken)).Results;

    public async Task<ModSearchOutcome> SearchWithNoticesAsync(ModSearchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var settings = await settingsService.LoadAsync(cancellationToken);
        // An empty source set means every source; a non-empty set limits the search to the listed
        // sources.
        var everySource = request.Sources.Count == 0;
        var results = new List<ModSearchResult>();
        var notices = new List<string>();
        var curseForgeNotConnected = false;

        if (everySource || request.Sources.Contains(ModSourceKind.Modrinth))
        {
            // Modrinth is not wrapped in CollectAsync, so its failures propagate out of the search
            // instead of becoming a notice.
            results.AddRange(await SearchModrinthAsync(request, settings, cancellationToken));
        }

        if (everySource || request.Sources.Contains(ModSourceKind.CurseForge))
        {
            // A missing key is not an error: the flag is always set, but the notice is added only
            // when the setting asks for it.
            if (string.IsNullOrWhiteSpace(settings.CurseForgeApiKey))
            {
                curseForgeNotConnected = true;
                if (settings.ShowCurseForgeNotice)
                {
                    notices.Add(Loc.T("CurseForge не подключён: укажите ключ CurseForge API в настройках, чтобы искать и там."));
                }
            }
            else
            {
                await CollectAsync("CurseForge", () => SearchCurseForgeAsync(request, settings, cancellationToken), results, notices, cancellationToken);
            }
        }

        var technicAsked = request.Sources.Contains(ModSourceKind.Technic);
        // Technic is asked only for modpack searches. Without a key, a notice appears only if
        // Technic was named explicitly, not when every source was implied.
        if (request.ContentType == LauncherContentType.Modpack && (technicAsked || everySource))
        {
            if (!string.IsNullOrWhiteSpace(settings.TechnicApiKey))
            {
                await CollectAsync("Technic", () => SearchTechnicAsync(request, settings, cancellationToken), results, notices, cancellationToken);
            }
            else if (technicAsked)
            {
                notices.Add(Loc.T("Technic не подключён: укажите ключ Technic в настройках, чтобы искать сборки и там."));
            }
        }

        // Downloads and Alphabetical re-sort the merged list across sources. Any other sort keeps
        // source order, Modrinth first, with each source in the order its API returned.
        IEnumerable<ModSearchResult> ordered = request.Sort switch
        {
            ModSearchSort.Downloads => results.OrderByDescending(result => result.Downloads),
            ModSearchSort.Alphabetical => results.OrderBy(result => result.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => results
        };
        return new ModSearchOutcome(ordered.ToArray(), notices, curseForgeNotConnected);
    }

    public async Task<ModpackImportResult> ImportModpackAsync(string filePath, CancellationToken cancellationToken)
    {
        // A missing file becomes a failed result with format unknown; nothing is thrown.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return Failed("unknown", Loc.T("Файл сборки не найден."));
        }

        // Only the extension selects the .ftpack.json path and everything else is treated as a
        // zip. The format is refined as markers are found, so the catch blocks report the most
        // specific format reached.
        var format = filePath.EndsWith(FtPackExtension, StringComparison.OrdinalIgnoreCase) ? FtPackFormat : "zip";
        try
        {
            if (format == FtPackFormat)
            {
                return await ImportFtPackAsync(filePath, cancellationToken);
            }

            await using var stream = File.OpenRead(filePath);
            // The raw file is checked before ZipArchive parses it, and the entries are inspected
            // before any is read; a limit breach throws ModpackImportRejectedException, which is
            // caught below.
            UntrustedModpackArchive.CheckArchiveFile(stream, Limits);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            UntrustedModpackArchive.Inspect(archive, Limits, cancellationToken);

            // Markers are tried in a fixed order, so an archive holding both modrinth.index.json
            // and manifest.json imports as .mrpack.
            if (archive.GetEntry("modrinth.index.json") is { } index)
            {
                format = MrpackFormat;
                return await ImportMrpackAsync(index, filePath, cancellationToken);
            }

            if (archive.GetEntry("manifest.json") is { } manifest)
            {
                format = CurseForgeFormat;
                return await ImportCurseForgeAsync(manifest, filePath, cancellationToken);
            }

            // mmc-pack.json may sit at the root or one folder down: Pack/mmc-pack.json (one slash)
            // matches, a/b/mmc-pack.json does not. Its folder becomes the root for the rest of the
            // import.
            if (archive.Entries.FirstOrDefault(entry => entry.Name == "mmc-pack.json" && entry.FullName.Count(ch => ch == '/') <= 1) is { } mmcPack)
            {
                format = PrismFormat;
                return await ImportPrismAsync(archive, mmcPack, filePath, cancellationToken);
            }

            // The weakest marker is tried last: bin/modpack.jar, or any entry path containing
            // technic in any case. Only jars lying directly in mods/ are listed, and the group has
            // no Minecraft version or loader.
            if (archive.GetEntry("bin/modpack.jar") is not null
                || archive.Entries.Any(entry => entry.FullName.Contains("technic", StringComparison.OrdinalIgnoreCase)))
            {
                format = TechnicFormat;
                var entries = JarEntries(archive, "mods/");
                return Imported(format, new ModGroup(Guid.NewGuid(), NameOf(filePath), Loc.F("Импортировано из {0}", format), string.Empty, string.Empty, DateTimeOffset.UtcNow, entries),
                    Loc.F("Файлов модов: {0}. Версия Minecraft и загрузчик в сборке Technic не указаны.", entries.Count));
            }

            return Failed(format, Loc.T("Формат не распознан: в архиве нет ни modrinth.index.json, ни manifest.json CurseForge, ни mmc-pack.json Prism, ни файлов Technic."));
        }
        catch (ModpackImportRejectedException exception)
        {
            // The format carried by the exception is preferred over the local guess.
            return Failed(exception.Format ?? format, exception.Message);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException)
        {
            // Bad zip data and malformed metadata JSON both produce the same damaged-file message.
            return Failed(format, Loc.T("Файл сборки повреждён: его описание не читается."));
        }
        catch (Exception exception) when (exception is HttpRequestException
                                              || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only the .mrpack path makes a network call, to look up file hashes. A timeout, seen
            // as TaskCanceledException while the caller's token is not cancelled, counts here too;
            // a real cancellation propagates.
            return Failed(format, Loc.T("Modrinth недоступен: не удалось узнать, какие моды в сборке. Проверьте подключение и повторите импорт."));
        }
    }

    public async Task<string> ExportGroupAsync(ModGroup group, string targetDirectory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(group);
        var invalid = Path.GetInvalidFileNameChars();
        // Each character not allowed in a file name becomes '-', then leading and trailing dots
        // and spaces are trimmed; for example ' a/b. ' becomes 'a-b'.
        var name = new string(group.Name.Trim().Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()).Trim('.', ' ');
        // A name left empty falls back to modpack.ftpack.json in the full target directory.
        var file = Path.Combine(Path.GetFullPath(targetDirectory), (name.Length == 0 ? "modpack" : name) + FtPackExtension);
        await JsonFileStore.WriteAsync(file, group, cancellationToken);
        return file;
    }

    public Task<string> CreateShareCodeAsync(ModGroup group, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(group);
        // The code depends only on version, loader and the sorted source:project:version lines.
        // Entry order, group name, id and description do not change it, and version and loader are
        // compared trimmed and lower-case.
        var content = string.Join('\n', new[] { group.MinecraftVersion.Trim().ToLowerInvariant(), group.Loader.Trim().ToLowerInvariant() }
            .Concat(group.Entries.Select(entry => $"{entry.Source}:{entry.ProjectId}:{entry.Version}").Order(StringComparer.Ordinal)));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        // The code is FT-, then the first four hash bytes as eight upper-case hex digits, then
        // bytes 4 and 5 read big-endian modulo 10000, padded to four digits; for example 0x12 0x34
        // gives 4660 and 0xFF 0xFF gives 65535 % 10000 = 5535.
        var number = BinaryPrimitives.ReadUInt16BigEndian(hash.AsSpan(4)) % 10000;
        return Task.FromResult($"FT-{Convert.ToHexString(hash, 0, 4)}-{number:0000}");
    }

    private async Task<IEnumerable<ModSearchResult>> SearchModrinthAsync(ModSearchRequest request, LauncherSettings settings, CancellationToken cancellationToken)
    {
        // Each filter is its own inner array. The list is serialized to JSON and escaped by Query,
        // for example [["project_type:mod"],["categories:fabric"]].
        var facets = new List<string[]> { new[] { "project_type:" + ProjectType(request.ContentType) } };
        if (LoaderId(request.Loader) is { } loader)
        {
            facets.Add(["categories:" + loader]);
        }

        if (!string.IsNullOrWhiteSpace(request.MinecraftVersion))
        {
            facets.Add(["versions:" + request.MinecraftVersion.Trim()]);
        }

        if (!string.IsNullOrWhiteSpace(request.Category))
        {
            // The category is lower-cased and sent as a categories facet, the same key the loader
            // uses.
            facets.Add(["categories:" + request.Category.Trim().ToLowerInvariant()]);
        }

        // Alphabetical has no index of its own here and falls to relevance; the merged list is
        // re-sorted by name afterwards.
        var index = request.Sort switch
        {
            ModSearchSort.Downloads => "downloads",
            ModSearchSort.Rating => "follows",
            _ => "relevance"
        };
        // The offset is always 0, so only the first page of up to 100 hits is read.
        var path = $"search?query={Uri.EscapeDataString(request.Query?.Trim() ?? string.Empty)}&facets={ModrinthCatalogApi.Query(facets)}&index={index}&offset=0&limit={ModrinthPageSize}";
        var page = await ModrinthCatalogApi.SendAsync<ModrinthCatalogApi.SearchPage>(httpClient, settings, HttpMethod.Get, path, null, cancellationToken);
        return page.Hits.Select(hit =>
        {
            var categories = hit.Categories ?? [];
            // The first category that is a known loader becomes the hit's loader display name, so
            // ["fabric","magic"] gives Fabric; with none it is empty.
            var hitLoader = categories.FirstOrDefault(LoaderNames.ContainsKey) is { } id ? LoaderNames[id] : string.Empty;
            // With no requested Minecraft version, the card shows the last entry of the hit's
            // version list. A requested version or loader is echoed back trimmed instead of the
            // hit's own. Loader ids are left out of the categories.
            return new ModSearchResult(
                hit.ProjectId,
                ModSourceKind.Modrinth,
                request.ContentType,
                hit.Title,
                hit.Description ?? string.Empty,
                hit.Author ?? string.Empty,
                string.IsNullOrWhiteSpace(request.MinecraftVersion) ? hit.Versions?.LastOrDefault() ?? string.Empty : request.MinecraftVersion.Trim(),
                LoaderId(request.Loader) is null ? hitLoader : request.Loader!.Trim(),
                hit.Downloads,
                $"https://modrinth.com/{hit.ProjectType ?? ProjectType(request.ContentType)}/{hit.Slug}",
                RequiresApiKey: false,
                IsVerifiedSource: true,
                IconUrl: hit.IconUrl,
                Categories: categories.Where(category => !LoaderNames.ContainsKey(category)).ToArray());
        });
    }

    private async Task<IEnumerable<ModSearchResult>> SearchCurseForgeAsync(ModSearchRequest request, LauncherSettings settings, CancellationToken cancellationToken)
    {
        // Content types map to CurseForge class ids; any type not listed, Mod included, uses 6.
        var classId = request.ContentType switch
        {
            LauncherContentType.Modpack => 4471,
            LauncherContentType.ResourcePack => 12,
            LauncherContentType.ShaderPack => 6552,
            LauncherContentType.Plugin => 5,
            LauncherContentType.DataPack => 6945,
            _ => 6
        };
        // Each sort maps to a CurseForge sort field number and a direction; relevance and any
        // other value get the default pair.
        var (sortField, sortOrder) = request.Sort switch
        {
            ModSearchSort.Downloads => (6, "desc"),
            ModSearchSort.Rating => (12, "desc"),
            ModSearchSort.Alphabetical => (4, "asc"),
            _ => (2, "desc")
        };
        // The page size is fixed and no page index is sent, so only the first page of up to 50 is
        // read.
        var query = new StringBuilder($"mods/search?gameId=432&classId={classId}&sortField={sortField}&sortOrder={sortOrder}&pageSize={CurseForgePageSize}");
        query.Append("&searchFilter=").Append(Uri.EscapeDataString(request.Query?.Trim() ?? string.Empty));
        if (!string.IsNullOrWhiteSpace(request.MinecraftVersion))
        {
            query.Append("&gameVersion=").Append(Uri.EscapeDataString(request.MinecraftVersion.Trim()));
        }

        // Loader ids map to modLoaderType numbers; vanilla, empty or an unknown loader gives 0,
        // and the parameter is then left out.
        var loaderType = LoaderId(request.Loader) switch
        {
            "forge" => 1,
            "fabric" => 4,
            "quilt" => 5,
            "neoforge" => 6,
            _ => 0
        };
        if (loaderType != 0)
        {
            query.Append("&modLoaderType=").Append(loaderType);
        }

        using var message = new HttpRequestMessage(HttpMethod.Get, ApiEndpoint.Build(settings.CurseForgeApiBaseUrl, query.ToString()));
        // The key goes in x-api-key; this method runs only when the key is non-blank, which
        // SearchWithNoticesAsync checks first.
        message.Headers.TryAddWithoutValidation("x-api-key", settings.CurseForgeApiKey.Trim());
        using var response = await httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        var page = await response.Content.ReadFromJsonAsync<CurseForgePage>(WebJson, cancellationToken);
        // Categories are filtered here on the returned page by a case-insensitive slug match, so a
        // category search can return fewer than 50 hits. Version and loader are echoed from the
        // request, not read from the mod.
        return (page?.Data ?? [])
            .Where(mod => string.IsNullOrWhiteSpace(request.Category)
                          || (mod.Categories ?? []).Any(category => string.Equals(category.Slug, request.Category.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Select(mod => new ModSearchResult(
                mod.Id.ToString(CultureInfo.InvariantCulture),
                ModSourceKind.CurseForge,
                request.ContentType,
                mod.Name,
                mod.Summary ?? string.Empty,
                mod.Authors?.FirstOrDefault()?.Name ?? string.Empty,
                request.MinecraftVersion?.Trim() ?? string.Empty,
                request.Loader?.Trim() ?? string.Empty,
                (long)mod.DownloadCount,
                mod.Links?.WebsiteUrl ?? $"https://www.curseforge.com/minecraft/mc-mods/{mod.Slug}",
                RequiresApiKey: true,
                IsVerifiedSource: true,
                IconUrl: mod.Logo?.ThumbnailUrl ?? mod.Logo?.Url,
                Categories: (mod.Categories ?? []).Select(category => category.Slug ?? string.Empty).Where(slug => slug.Length > 0).ToArray()));
    }

    private async Task<IEnumerable<ModSearchResult>> SearchTechnicAsync(ModSearchRequest request, LauncherSettings settings, CancellationToken cancellationToken)
    {
        // The trimmed Technic key setting is sent as the build query parameter.
        var path = $"search?q={Uri.EscapeDataString(request.Query?.Trim() ?? string.Empty)}&build={Uri.EscapeDataString(settings.TechnicApiKey.Trim())}";
        var page = await httpClient.GetFromJsonAsync<TechnicPage>(ApiEndpoint.Build(settings.TechnicApiBaseUrl, path), WebJson, cancellationToken);
        // Technic hits carry only slug, name, URL and icon; downloads are 0 and description,
        // author, version and loader are empty.
        return (page?.Modpacks ?? []).Select(pack => new ModSearchResult(
            pack.Slug,
            ModSourceKind.Technic,
            LauncherContentType.Modpack,
            pack.Name,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            pack.Url ?? $"https://www.technicpack.net/modpack/{pack.Slug}",
            RequiresApiKey: true,
            IsVerifiedSource: true,
            IconUrl: pack.IconUrl));
    }

    /// <summary>A source beside Modrinth that fails turns into a notice; the other sources' results still show.</summary>
    private static async Task CollectAsync(
        string source,
        Func<Task<IEnumerable<ModSearchResult>>> search,
        List<ModSearchResult> results,
        List<string> notices,
        CancellationToken cancellationToken)
    {
        // Only HTTP, JSON and timeout failures become a notice; cancellation by the caller's token
        // and any other exception still propagate.
        try
        {
            results.AddRange(await search());
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException
                                              || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            notices.Add(Loc.F("Поиск в {0} не удался — показаны результаты остальных каталогов.", source));
        }
    }

    private async Task<ModpackImportResult> ImportFtPackAsync(string filePath, CancellationToken cancellationToken)
    {
        // A .ftpack.json is read whole as metadata, so it is held to the metadata size limit; the
        // message shows that limit in whole megabytes, rounded down by integer division.
        if (new FileInfo(filePath).Length > Limits.MaxMetadataBytes)
        {
            return Failed(FtPackFormat, Loc.F("Файл сборки больше {0} МБ.", Limits.MaxMetadataBytes / 1048576));
        }

        var group = await JsonFileStore.ReadAsync<ModGroup>(filePath, cancellationToken);
        // Name and Entries are checked because the JSON may omit them even though the record
        // declares them.
        if (group is null || string.IsNullOrWhiteSpace(group.Name) || group.Entries is null)
        {
            return Failed(FtPackFormat, Loc.T("Файл сборки повреждён: его описание не читается."));
        }

        // A new id: importing the same file twice must not overwrite the group imported before.
        var imported = group with
        {
            Id = Guid.NewGuid(),
            Description = group.Description ?? string.Empty,
            MinecraftVersion = group.MinecraftVersion ?? string.Empty,
            Loader = group.Loader ?? string.Empty,
            CreatedAtUtc = DateTimeOffset.UtcNow
        };
        return Imported(FtPackFormat, imported, Loc.F("Модов в сборке: {0}.", imported.Entries.Count));
    }

    private async Task<ModpackImportResult> ImportMrpackAsync(ZipArchiveEntry indexEntry, string filePath, CancellationToken cancellationToken)
    {
        var index = JsonSerializer.Deserialize<MrpackIndex>(await UntrustedModpackArchive.ReadBoundedAsync(indexEntry, Limits.MaxMetadataBytes, cancellationToken), WebJson)
                    ?? throw new InvalidDataException("modrinth.index.json is empty.");
        var files = index.Files ?? [];
        // The file count and every path are checked before any network call, so a rejected pack
        // never reaches Modrinth.
        if (files.Count > Limits.MaxPackFiles)
        {
            throw new ModpackImportRejectedException(Loc.F("В сборке больше {0} файлов.", Limits.MaxPackFiles), MrpackFormat);
        }

        foreach (var file in files)
        {
            if (UntrustedModpackArchive.ValidatePath(file.Path ?? string.Empty, Limits) is { } problem)
            {
                throw new ModpackImportRejectedException(
                    Loc.F("Недопустимый путь в сборке «{0}»: {1}.", UntrustedModpackArchive.Shorten(file.Path ?? string.Empty), problem), MrpackFormat);
            }
        }

        var settings = await settingsService.LoadAsync(cancellationToken);
        // Only sha1 values that pass Sha1 are sent, deduplicated; with no hashes there is no
        // request and the map stays empty.
        var hashes = files.Select(Sha1).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        // The reply maps hash to version. A file whose hash has no key in it becomes a
        // ManualArchive entry below.
        var versions = hashes.Length == 0
            ? new Dictionary<string, ModrinthCatalogApi.Version>()
            : await ModrinthCatalogApi.SendAsync<Dictionary<string, ModrinthCatalogApi.Version>>(
                httpClient, settings, HttpMethod.Post, "version_files", new { hashes, algorithm = "sha1" }, cancellationToken);
        var projectIds = versions.Values.Select(version => version.ProjectId).Distinct(StringComparer.Ordinal).ToArray();
        // Titles come from one batched projects request. A project absent from the reply falls
        // back to the version name, then to the project id.
        var titles = projectIds.Length == 0
            ? new Dictionary<string, string>()
            : (await ModrinthCatalogApi.SendAsync<IReadOnlyList<ModrinthCatalogApi.Project>>(
                    httpClient, settings, HttpMethod.Get, "projects?ids=" + ModrinthCatalogApi.Query(projectIds), null, cancellationToken))
                .ToDictionary(project => project.Id, project => project.Title, StringComparer.Ordinal);

        var entries = files.Select(file =>
        {
            // The client env value sets the flags: unsupported makes the entry disabled and
            // optional, optional keeps it enabled but optional, and any other value or none makes
            // it enabled and required.
            var client = file.Env?.GetValueOrDefault("client");
            var enabled = client != "unsupported";
            var required = client is not ("optional" or "unsupported");
            // The first folder of the path picks the content type, so shaderpacks/x.zip gives
            // ShaderPack; anything else is a Mod.
            var type = ContentTypeOf(file.Path!);
            return Sha1(file) is { } sha1 && versions.TryGetValue(sha1, out var version)
                ? new ModGroupEntry(version.ProjectId, ModSourceKind.Modrinth, type, titles.GetValueOrDefault(version.ProjectId) ?? version.Name ?? version.ProjectId, version.VersionNumber, enabled, required)
                : new ModGroupEntry(file.Path!, ModSourceKind.ManualArchive, type, Path.GetFileNameWithoutExtension(file.Path!), string.Empty, enabled, required);
        }).ToArray();

        var dependencies = index.Dependencies ?? [];
        // Dependency keys are checked in this order and the first one present wins; with none of
        // them the loader is vanilla. The minecraft key supplies the game version.
        var loader = new (string Dependency, string Loader)[] { ("fabric-loader", "fabric"), ("quilt-loader", "quilt"), ("neoforge", "neoforge"), ("forge", "forge") }
            .FirstOrDefault(pair => dependencies.ContainsKey(pair.Dependency)).Loader ?? "vanilla";
        var group = new ModGroup(
            Guid.NewGuid(),
            string.IsNullOrWhiteSpace(index.Name) ? NameOf(filePath) : index.Name.Trim(),
            string.IsNullOrWhiteSpace(index.Summary) ? Loc.F("Импортировано из {0}", MrpackFormat) : index.Summary.Trim(),
            dependencies.GetValueOrDefault("minecraft") ?? string.Empty,
            loader,
            DateTimeOffset.UtcNow,
            entries);
        // Entries that matched no Modrinth version are the ManualArchive ones, counted for the
        // summary message.
        var unknown = entries.Count(entry => entry.Source == ModSourceKind.ManualArchive);
        return Imported(MrpackFormat, group, Loc.F("Проектов Modrinth: {0}, файлов не из каталога: {1}.", entries.Length - unknown, unknown));
    }

    private static async Task<ModpackImportResult> ImportCurseForgeAsync(ZipArchiveEntry manifestEntry, string filePath, CancellationToken cancellationToken)
    {
        var manifest = JsonSerializer.Deserialize<CurseForgeManifest>(await UntrustedModpackArchive.ReadBoundedAsync(manifestEntry, Limits.MaxMetadataBytes, cancellationToken), WebJson)
                       ?? throw new InvalidDataException("manifest.json is empty.");
        var files = manifest.Files ?? [];
        if (files.Count > Limits.MaxPackFiles)
        {
            throw new ModpackImportRejectedException(Loc.F("В сборке больше {0} файлов.", Limits.MaxPackFiles), CurseForgeFormat);
        }

        var loaders = manifest.Minecraft?.ModLoaders ?? [];
        // The primary loader is used, else the first. Only the part before the first dash is kept,
        // so forge-47.2.0 gives forge, and a result not in LoaderNames becomes vanilla.
        var loaderId = (loaders.FirstOrDefault(loader => loader.Primary) ?? loaders.FirstOrDefault())?.Id ?? string.Empty;
        var loader = loaderId.Split('-')[0].ToLowerInvariant();
        // Every file becomes a CurseForge Mod entry named by its project id, with the file id as
        // its version and no title lookup; a missing required flag counts as required.
        var entries = files.Select(file =>
        {
            var projectId = file.ProjectId.ToString(CultureInfo.InvariantCulture);
            return new ModGroupEntry(projectId, ModSourceKind.CurseForge, LauncherContentType.Mod, Loc.F("Проект CurseForge {0}", projectId),
                file.FileId.ToString(CultureInfo.InvariantCulture), true, file.Required ?? true);
        }).ToArray();
        var group = new ModGroup(
            Guid.NewGuid(),
            string.IsNullOrWhiteSpace(manifest.Name) ? NameOf(filePath) : manifest.Name.Trim(),
            Loc.F("Импортировано из {0}", CurseForgeFormat),
            manifest.Minecraft?.Version ?? string.Empty,
            LoaderNames.ContainsKey(loader) ? loader : "vanilla",
            DateTimeOffset.UtcNow,
            entries);
        return Imported(CurseForgeFormat, group, Loc.F("Проектов CurseForge: {0}.", entries.Length));
    }

    private static async Task<ModpackImportResult> ImportPrismAsync(ZipArchive archive, ZipArchiveEntry mmcPackEntry, string filePath, CancellationToken cancellationToken)
    {
        // The folder holding mmc-pack.json: empty at the archive root, or for example Pack/ one
        // level down.
        var root = mmcPackEntry.FullName[..^mmcPackEntry.Name.Length];
        var pack = JsonSerializer.Deserialize<MmcPack>(await UntrustedModpackArchive.ReadBoundedAsync(mmcPackEntry, Limits.MaxMetadataBytes, cancellationToken), WebJson)
                   ?? throw new InvalidDataException("mmc-pack.json is empty.");
        var components = pack.Components ?? [];
        string? Component(string uid) => components.FirstOrDefault(component => component.Uid == uid)?.Version;
        // Component uids are checked in this order and the first one present wins; the
        // net.minecraft component supplies the game version.
        var loader = new (string ComponentUid, string Loader)[] { ("net.fabricmc.fabric-loader", "fabric"), ("org.quiltmc.quilt-loader", "quilt"), ("net.neoforged", "neoforge"), ("net.minecraftforge", "forge") }
            .FirstOrDefault(pair => Component(pair.ComponentUid) is not null).Loader ?? "vanilla";

        var name = NameOf(filePath);
        if (archive.GetEntry(root + "instance.cfg") is { } config)
        {
            var text = Encoding.UTF8.GetString(await UntrustedModpackArchive.ReadBoundedAsync(config, Limits.MaxMetadataBytes, cancellationToken));
            // The first line starting with name= sets the group name; a bare name= with nothing
            // after it keeps the file name.
            var line = text.Split('\n').Select(value => value.Trim()).FirstOrDefault(value => value.StartsWith("name=", StringComparison.Ordinal));
            if (line is { Length: > 5 })
            {
                name = line[5..];
            }
        }

        // Jars are gathered from both .minecraft/mods/ and minecraft/mods/ under the root.
        var entries = JarEntries(archive, root + ".minecraft/mods/").Concat(JarEntries(archive, root + "minecraft/mods/")).ToArray();
        var group = new ModGroup(Guid.NewGuid(), name, Loc.F("Импортировано из {0}", PrismFormat), Component("net.minecraft") ?? string.Empty, loader, DateTimeOffset.UtcNow, entries);
        return Imported(PrismFormat, group, Loc.F("Файлов модов: {0}. Их нет в каталогах — в сборке они записаны по именам файлов.", entries.Length));
    }

    /// <summary>Mod jars lying in the archive itself: entries of their own, named by their path inside the pack.</summary>
    private static IReadOnlyList<ModGroupEntry> JarEntries(ZipArchive archive, string folder)
        => archive.Entries
            .Where(entry => entry.FullName.StartsWith(folder, StringComparison.Ordinal)
                            && entry.FullName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                            && !entry.FullName[folder.Length..].Contains('/'))
            .Select(entry => new ModGroupEntry("mods/" + entry.Name, ModSourceKind.ManualArchive, LauncherContentType.Mod,
                Path.GetFileNameWithoutExtension(entry.Name), string.Empty, true, true))
            .ToArray();

    /// <summary>
    /// Only a sha1 value exactly 40 characters long counts. It is lower-cased so lookups use the
    /// same form that was sent.
    /// </summary>
    private static string? Sha1(MrpackFile file)
        => file.Hashes?.GetValueOrDefault("sha1") is { Length: 40 } sha1 ? sha1.ToLowerInvariant() : null;

    private static LauncherContentType ContentTypeOf(string path) => path.Split('/')[0].ToLowerInvariant() switch
    {
        "resourcepacks" => LauncherContentType.ResourcePack,
        "shaderpacks" => LauncherContentType.ShaderPack,
        "datapacks" => LauncherContentType.DataPack,
        "plugins" => LauncherContentType.Plugin,
        _ => LauncherContentType.Mod
    };

    /// <summary>
    /// Modrinth project type names, used both as the search facet and as the path segment in
    /// project URLs; shader packs use shader.
    /// </summary>
    private static string ProjectType(LauncherContentType type) => type switch
    {
        LauncherContentType.Modpack => "modpack",
        LauncherContentType.ResourcePack => "resourcepack",
        LauncherContentType.ShaderPack => "shader",
        LauncherContentType.Plugin => "plugin",
        LauncherContentType.DataPack => "datapack",
        _ => "mod"
    };

    /// <summary>The loader as a catalog id (fabric, forge, ...); none for an empty value or vanilla.</summary>
    private static string? LoaderId(string? loader)
        => string.IsNullOrWhiteSpace(loader) || string.Equals(loader.Trim(), "vanilla", StringComparison.OrdinalIgnoreCase)
            ? null
            : loader.Trim().ToLowerInvariant();

    /// <summary>
    /// Strips the whole .ftpack.json suffix, so pack.ftpack.json gives pack, where
    /// GetFileNameWithoutExtension would leave pack.ftpack.
    /// </summary>
    private static string NameOf(string filePath)
    {
        var name = Path.GetFileName(filePath);
        return name.EndsWith(FtPackExtension, StringComparison.OrdinalIgnoreCase) ? name[..^FtPackExtension.Length] : Path.GetFileNameWithoutExtension(name);
    }

    private static ModpackImportResult Imported(string format, ModGroup group, string message) => new(true, format, message, group);

    private static ModpackImportResult Failed(string format, string message) => new(false, format, message, null);

    private sealed record MrpackIndex(string? Name, string? Summary, IReadOnlyList<MrpackFile>? Files, Dictionary<string, string>? Dependencies);

    private sealed record MrpackFile(string? Path, Dictionary<string, string>? Hashes, Dictionary<string, string>? Env);

    private sealed record CurseForgeManifest(string? Name, CurseForgeMinecraft? Minecraft, IReadOnlyList<CurseForgeFile>? Files);

    private sealed record CurseForgeMinecraft(string? Version, IReadOnlyList<CurseForgeLoader>? ModLoaders);

    private sealed record CurseForgeLoader(string? Id, bool Primary);

    private sealed record CurseForgeFile(
        [property: System.Text.Json.Serialization.JsonPropertyName("projectID")] long ProjectId,
        [property: System.Text.Json.Serialization.JsonPropertyName("fileID")] long FileId,
        bool? Required);

    private sealed record MmcPack(IReadOnlyList<MmcComponent>? Components);

    private sealed record MmcComponent(string? Uid, string? Version);

    private sealed record CurseForgePage(IReadOnlyList<CurseForgeMod>? Data);

    /// <summary>
    /// DownloadCount is read as a double and cast to long when mapped into a result.
    /// </summary>
    private sealed record CurseForgeMod(
        long Id,
        string Name,
        string? Slug,
        string? Summary,
        double DownloadCount,
        CurseForgeLinks? Links,
        CurseForgeLogo? Logo,
        IReadOnlyList<CurseForgeAuthor>? Authors,
        IReadOnlyList<CurseForgeCategory>? Categories);

    private sealed record CurseForgeLinks(string? WebsiteUrl);

    private sealed record CurseForgeLogo(string? ThumbnailUrl, string? Url);

    private sealed record CurseForgeAuthor(string? Name);

    private sealed record CurseForgeCategory(string? Slug);

    private sealed record TechnicPage(IReadOnlyList<TechnicPack>? Modpacks);

    private sealed record TechnicPack(string Slug, string Name, string? Url, string? IconUrl);
}
