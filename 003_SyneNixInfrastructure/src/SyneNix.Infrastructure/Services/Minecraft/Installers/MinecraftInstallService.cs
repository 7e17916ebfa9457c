/*
 * Installs a Minecraft version into a game directory from Mojang's version manifest, and reads
 * back what an earlier install left on disk. InstallAsync runs a fixed sequence: manifest, version
 * JSON (saved to disk), client jar, libraries, native extraction, asset index and objects, logging
 * config, and finally a classpath built from the files that exist. The client jar, libraries,
 * assets and logging config all go through DownloadFileAsync, which skips files whose SHA-1
 * already matches, writes to a ".download" side file and retries up to DownloadAttempts times.
 * Bulk sets go through DownloadAllAsync in parallel. InspectInstalledAsync and BuildClasspathAsync
 * only read local version JSON files, following inheritsFrom chains with a visited set so that
 * cycles end.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using SyneNix.Core.Models.Minecraft;
using SyneNix.Core.Services.Minecraft;
using SyneNix.Core.Localization;
using SyneNix.Infrastructure.Security.Archives;
using SyneNix.Infrastructure.Services.Http;

namespace SyneNix.Infrastructure.Services.Minecraft.Installers;

public sealed class MinecraftInstallService : IMinecraftInstallService
{
    // Число параллельных скачиваний файлов Minecraft (assets/libraries/client.jar).
    // AsyncLocal: InstallAsync переносит MinecraftInstallRequest.MaxParallelDownloads
    // в async-поток установщика; 0 означает дефолт 8.
    private static readonly AsyncLocal<int> DownloadParallelism = new();

    /// <summary>
    /// The manifest address also goes through ResolveMirrorUrl, so a configured mirror replaces its
    /// host and keeps its path.
    /// </summary>
    private const string OfficialManifestUrl =
        "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    /// <summary>
    /// Asset objects are fetched as this base, then the first two characters of the hash, then the
    /// full hash. This matches the local objects layout built in InstallAssetsAsync.
    /// </summary>
    private const string ResourceObjectBaseUrl =
        "https://resources.download.minecraft.net";

    /// <summary>Число повторных попыток скачать один файл при ошибке (сетевой сбой, неверный SHA-1).</summary>
    public const int DownloadAttempts = 3;

    /// <summary>
    /// One client serves the manifest, the version JSON and every file download, including the
    /// concurrent ones started by DownloadAllAsync.
    /// </summary>
    private HttpClient _httpClient;
    private readonly TimeSpan? _downloadStallTimeout;

    /// <summary>
    /// <paramref name="downloadStallTimeout"/> — максимальная пауза стриминга одного файла Minecraft
    /// между полученными блоками. null — сервис не следит за зависанием.
    /// </summary>
    public MinecraftInstallService(HttpClient httpClient, TimeSpan? downloadStallTimeout = null)
    {
        _httpClient = httpClient;
        _downloadStallTimeout = downloadStallTimeout;
    }

    /// <summary>
    /// Steps run in this order because later ones use earlier results. Natives are extracted only
    /// after every library download has finished. The classpath is filtered with File.Exists after
    /// all downloads, so a missing file is left out rather than failing the install. Any exception
    /// that escapes the retries aborts the install, and files already written stay on disk.
    /// </summary>
    public async Task<MinecraftInstallResult> InstallAsync(
        MinecraftInstallRequest request,
        IProgress<MinecraftInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Задаём параллелизм скачивания для всей установки: AsyncLocal течёт
        // в await'ы текущего async-потока, а DownloadAllAsync ниже — его часть.
        DownloadParallelism.Value = Math.Clamp(request.MaxParallelDownloads, 1, 16);
        // A blank id fails before any directory is created or any request is sent.
        if (string.IsNullOrWhiteSpace(request.VersionId))
        {
            throw new ArgumentException("Minecraft version id is required.", nameof(request));
        }

        Directory.CreateDirectory(request.GameDirectory);
        // Single-step stages report 0 of 1, so Report yields 0 percent until the Complete stage
        // reports 1 of 1.
        Report(progress, MinecraftInstallStage.ResolveVersion, Loc.T("Получение manifest версий Minecraft"), 0, 1);

        var manifestUrl = ResolveMirrorUrl(request.ResourceMirrorBaseUrl, OfficialManifestUrl);
        // FindVersionUrl matches ids ignoring case and returns the first match. A matching entry
        // without a url string also ends in the not-found exception.
        using var manifestDocument = await DownloadJsonAsync(manifestUrl, cancellationToken);
        var versionUrl = FindVersionUrl(manifestDocument.RootElement, request.VersionId)
                         ?? throw new InvalidOperationException(
                             $"Minecraft version '{request.VersionId}' was not found in version manifest.");
        // URLs read from the manifest are mirrored on their own. ResolveMirrorUrl leaves hosts
        // other than Mojang's unchanged.
        versionUrl = ResolveMirrorUrl(request.ResourceMirrorBaseUrl, versionUrl);

        Report(progress, MinecraftInstallStage.DownloadVersionJson, Loc.F("Загрузка {0}.json", request.VersionId), 0, 1);
        var versionDirectory = Path.Combine(request.GameDirectory, "versions", request.VersionId);
        Directory.CreateDirectory(versionDirectory);
        var versionJsonPath = Path.Combine(versionDirectory, request.VersionId + ".json");
        // The text is written before parsing, and this saved copy is what InspectInstalledAsync
        // and BuildClasspathAsync read later. It is rewritten on every install, whatever
        // ForceRedownload says.
        var versionJson = await _httpClient.GetStringAsync(versionUrl, cancellationToken);
        await File.WriteAllTextAsync(versionJsonPath, versionJson, cancellationToken);
        using var versionDocument = JsonDocument.Parse(versionJson);

        // The jar path is fixed even when the version JSON has no client download, so the result
        // can name a jar that does not exist. The classpath below drops it through File.Exists.
        var clientJarPath = Path.Combine(versionDirectory, request.VersionId + ".jar");
        if (TryGetDownload(versionDocument.RootElement, "client", out var clientDownload))
        {
            Report(progress, MinecraftInstallStage.DownloadClientJar, Loc.T("Загрузка client.jar"), 0, 1);
            await DownloadFileAsync(
                ResolveMirrorUrl(request.ResourceMirrorBaseUrl, clientDownload.Url),
                clientJarPath,
                clientDownload.Sha1,
                request.ForceRedownload,
                cancellationToken);
        }

        // ToList runs the lazy CollectLibraries iterator once. The list is then reused for
        // downloads, natives, the classpath and the result.
        var libraryDownloads = CollectLibraries(
            versionDocument.RootElement,
            request.GameDirectory,
            request.LegacyFmlLibraryBaseUrl)
            .ToList();
        // Each library URL is mirrored only if its host belongs to Mojang or Minecraft. Legacy FML
        // URLs and other repositories keep their own host.
        await DownloadAllAsync(
            libraryDownloads.Select(library => new FileDownload(
                library.Name,
                ResolveMirrorUrl(request.ResourceMirrorBaseUrl, library.Url),
                library.LocalPath,
                library.Sha1)).ToList(),
            MinecraftInstallStage.DownloadLibraries,
            request.ForceRedownload,
            progress,
            cancellationToken);

        var nativesDirectory = Path.Combine(versionDirectory, "natives");
        // The natives folder is emptied and recreated on every install, so it holds only archives
        // extracted in this run. Files from an earlier version or architecture cannot linger.
        if (Directory.Exists(nativesDirectory))
        {
            Directory.Delete(nativesDirectory, recursive: true);
        }

        Directory.CreateDirectory(nativesDirectory);

        // Archives are extracted one by one in library order, and extraction overwrites. When two
        // archives contain the same file name, the later library wins.
        var nativeLibraries = libraryDownloads.Where(x => x.IsNative).ToList();
        for (var i = 0; i < nativeLibraries.Count; i++)
        {
            Report(progress, MinecraftInstallStage.ExtractNatives, nativeLibraries[i].Name, i, nativeLibraries.Count);
            ExtractNativeArchive(nativeLibraries[i].LocalPath, nativesDirectory);
        }

        MinecraftAssetIndex? assetIndex = null;
        // Versions without an assetIndex object that has both id and url skip assets entirely. The
        // result then carries a null asset index.
        if (TryGetAssetIndex(versionDocument.RootElement, out var assetId, out var assetUrl, out var assetSha1))
        {
            assetUrl = ResolveMirrorUrl(request.ResourceMirrorBaseUrl, assetUrl);
            assetIndex = await InstallAssetsAsync(
                request.GameDirectory,
                assetId,
                assetUrl,
                assetSha1,
                request.ResourceMirrorBaseUrl,
                request.ForceRedownload,
                progress,
                cancellationToken);
        }

        string? loggingConfigPath = null;
        if (TryGetLoggingDownload(versionDocument.RootElement, out var loggingFileId, out var loggingUrl, out var loggingSha1))
        {
            var loggingConfigsDirectory = Path.Combine(request.GameDirectory, "assets", "log_configs");
            var loggingCandidatePath = Path.Combine(loggingConfigsDirectory, loggingFileId);
            // The id comes from the version JSON and becomes part of a path. An id that would
            // resolve outside log_configs is skipped silently, and loggingConfigPath stays null.
            if (IsWithinDirectory(loggingConfigsDirectory, loggingCandidatePath))
            {
                Report(progress, MinecraftInstallStage.DownloadLoggingConfig, loggingFileId, 0, 1);
                loggingConfigPath = loggingCandidatePath;
                await DownloadFileAsync(
                    ResolveMirrorUrl(request.ResourceMirrorBaseUrl, loggingUrl),
                    loggingConfigPath,
                    loggingSha1,
                    request.ForceRedownload,
                    cancellationToken);
            }
        }

        // Order is non-native libraries in JSON order, then the client jar. Distinct keeps the
        // first occurrence of each path, ignoring case, so two libraries sharing an artifact path
        // give one entry.
        var classpath = libraryDownloads
            .Where(x => !x.IsNative)
            .Select(x => x.LocalPath)
            .Append(clientJarPath)
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        Report(progress, MinecraftInstallStage.Complete, Loc.T("Установка версии завершена"), 1, 1);
        // The result lists every collected library, natives included, with the SHA-1 and size from
        // the version JSON. Legacy entries carry null and 0.
        return new MinecraftInstallResult(
            request.VersionId,
            versionJsonPath,
            clientJarPath,
            nativesDirectory,
            Path.Combine(request.GameDirectory, "assets"),
            loggingConfigPath,
            assetIndex,
            libraryDownloads.Select(x => new MinecraftLibraryFile(x.Name, x.LocalPath, x.Sha1, x.SizeBytes, x.IsNative)).ToList(),
            classpath);
    }

    /// <summary>
    /// Reads only the local disk and never downloads. It returns null when the version JSON is
    /// missing or no classpath file exists. The asset index and library list stay empty, since
    /// those are known only during an install.
    /// </summary>
    public async Task<MinecraftInstallResult?> InspectInstalledAsync(
        string versionId,
        string gameDirectory,
        CancellationToken cancellationToken)
    {
        var versionDirectory = Path.Combine(gameDirectory, "versions", versionId);
        var versionJsonPath = Path.Combine(versionDirectory, versionId + ".json");
        if (!File.Exists(versionJsonPath))
        {
            return null;
        }

        var classpath = await BuildClasspathAsync(versionId, gameDirectory, cancellationToken);

        if (classpath.Count == 0)
        {
            return null;
        }

        // Each resolver gets its own visited set, because a shared one would stop the second walk
        // at the first version already seen.
        var resolvedClientJarPath = ResolveClientJarPath(
            versionId,
            gameDirectory,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        return new MinecraftInstallResult(
            versionId,
            versionJsonPath,
            resolvedClientJarPath ?? Path.Combine(versionDirectory, versionId + ".jar"),
            Path.Combine(versionDirectory, "natives"),
            Path.Combine(gameDirectory, "assets"),
            ResolveLoggingConfigPath(versionId, gameDirectory, new HashSet<string>(StringComparer.OrdinalIgnoreCase)),
            null,
            Array.Empty<MinecraftLibraryFile>(),
            classpath);
    }

    /// <summary>
    /// A parent version's entries come before the child's own, because the recursion into
    /// inheritsFrom runs before the child's libraries are added. Distinct then keeps the first copy
    /// of each path. Example: child "x" inheriting "y" yields y's libraries, y's jar, x's
    /// libraries, then x's jar.
    /// </summary>
    public async Task<IReadOnlyList<string>> BuildClasspathAsync(
        string versionId,
        string gameDirectory,
        CancellationToken cancellationToken)
    {
        var classpathEntries = new List<string>();
        await CollectClasspathRecursiveAsync(
            versionId,
            gameDirectory,
            classpathEntries,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            cancellationToken);
        return classpathEntries.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList();
    }

    private async Task CollectClasspathRecursiveAsync(
        string versionId,
        string gameDirectory,
        List<string> entries,
        HashSet<string> visited,
        CancellationToken cancellationToken)
    {
        // The visited set ends inheritance cycles. For A inherits B inherits A, the second visit
        // to A returns at once.
        if (!visited.Add(versionId))
        {
            return;
        }

        var versionDirectory = Path.Combine(gameDirectory, "versions", versionId);
        var versionJsonPath = Path.Combine(versionDirectory, versionId + ".json");
        if (!File.Exists(versionJsonPath))
        {
            return;
        }

        await using var stream = File.OpenRead(versionJsonPath);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

        if (document.RootElement.TryGetProperty("inheritsFrom", out var inherits)
            && inherits.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(inherits.GetString()))
        {
            await CollectClasspathRecursiveAsync(inherits.GetString()!, gameDirectory, entries, visited, cancellationToken);
        }

        // Null as the legacy base URL means libraries without a downloads block are not produced
        // here. CollectMavenOnlyLibraryPaths below adds them from their maven names instead.
        foreach (var library in CollectLibraries(document.RootElement, gameDirectory, null))
        {
            if (!library.IsNative && File.Exists(library.LocalPath))
            {
                entries.Add(library.LocalPath);
            }
        }

        foreach (var mavenPath in CollectMavenOnlyLibraryPaths(document.RootElement, gameDirectory))
        {
            if (File.Exists(mavenPath))
            {
                entries.Add(mavenPath);
            }
        }

        var clientJar = Path.Combine(versionDirectory, versionId + ".jar");
        if (File.Exists(clientJar))
        {
            entries.Add(clientJar);
        }
    }

    /// <summary>
    /// Returns the version's own jar when present, otherwise the first jar found walking up
    /// inheritsFrom. It returns null when the chain ends or loops without finding a jar.
    /// </summary>
    private string? ResolveClientJarPath(string versionId, string gameDirectory, HashSet<string> visited)
    {
        if (!visited.Add(versionId))
        {
            return null;
        }

        var candidate = Path.Combine(gameDirectory, "versions", versionId, versionId + ".jar");
        if (File.Exists(candidate))
        {
            return candidate;
        }

        var jsonPath = Path.Combine(gameDirectory, "versions", versionId, versionId + ".json");
        if (!File.Exists(jsonPath))
        {
            return null;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(jsonPath));
        if (document.RootElement.TryGetProperty("inheritsFrom", out var inherits) &&
            inherits.ValueKind == JsonValueKind.String)
        {
            return ResolveClientJarPath(inherits.GetString() ?? string.Empty, gameDirectory, visited);
        }

        return null;
    }

    /// <summary>
    /// Requires logging.client.file to be an object with non-blank id and url strings. The sha1 is
    /// optional, and a null leaves the later download unverified.
    /// </summary>
    private static bool TryGetLoggingDownload(JsonElement root, out string id, out string url, out string? sha1)
    {
        id = string.Empty;
        url = string.Empty;
        sha1 = null;

        if (!root.TryGetProperty("logging", out var logging) ||
            !logging.TryGetProperty("client", out var client))
        {
            return false;
        }

        if (!client.TryGetProperty("file", out var file) || file.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        id = TryGetString(file, "id") ?? string.Empty;
        url = TryGetString(file, "url") ?? string.Empty;
        sha1 = TryGetString(file, "sha1");
        return !string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(url);
    }

    /// <summary>
    /// Prefers the version's own logging config when it is listed, inside log_configs and on disk.
    /// Otherwise it asks the parent named in inheritsFrom, so a child without a logging block gets
    /// the parent's file.
    /// </summary>
    private string? ResolveLoggingConfigPath(string versionId, string gameDirectory, HashSet<string> visited)
    {
        if (!visited.Add(versionId))
        {
            return null;
        }

        var jsonPath = Path.Combine(gameDirectory, "versions", versionId, versionId + ".json");
        if (!File.Exists(jsonPath))
        {
            return null;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(jsonPath));
        if (TryGetLoggingDownload(document.RootElement, out var id, out _, out _))
        {
            var loggingConfigsDirectory = Path.Combine(gameDirectory, "assets", "log_configs");
            var candidate = Path.Combine(loggingConfigsDirectory, id);
            if (IsWithinDirectory(loggingConfigsDirectory, candidate) && File.Exists(candidate))
            {
                return candidate;
            }
        }

        if (document.RootElement.TryGetProperty("inheritsFrom", out var inherits) &&
            inherits.ValueKind == JsonValueKind.String)
        {
            return ResolveLoggingConfigPath(inherits.GetString() ?? string.Empty, gameDirectory, visited);
        }

        return null;
    }

    private async Task<MinecraftAssetIndex?> InstallAssetsAsync(
        string gameDirectory,
        string assetId,
        string assetUrl,
        string? assetSha1,
        string? mirrorBaseUrl,
        bool forceRedownload,
        IProgress<MinecraftInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        var assetsDirectory = Path.Combine(gameDirectory, "assets");
        var indexesDirectory = Path.Combine(assetsDirectory, "indexes");
        var objectsDirectory = Path.Combine(assetsDirectory, "objects");
        Directory.CreateDirectory(indexesDirectory);
        Directory.CreateDirectory(objectsDirectory);

        var indexPath = Path.Combine(indexesDirectory, assetId + ".json");
        // An asset id that resolves outside indexes returns null, which InstallAsync passes on as
        // no asset index.
        if (!IsWithinDirectory(indexesDirectory, indexPath))
        {
            return null;
        }

        // The index is checked against assetSha1 when one is given, and reused from disk if it
        // already matches.
        await DownloadFileAsync(assetUrl, indexPath, assetSha1, forceRedownload, cancellationToken);

        await using var stream = File.OpenRead(indexPath);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // An index without an objects object still counts as installed, with zero entries.
        if (!document.RootElement.TryGetProperty("objects", out var objects) ||
            objects.ValueKind != JsonValueKind.Object)
        {
            return new MinecraftAssetIndex(assetId, indexPath, 0);
        }

        // Entries count as soon as they have a hash property. The count returned at the end can
        // therefore exceed the number of downloads when some hashes are blank or shorter than two
        // characters.
        var assetEntries = objects
            .EnumerateObject()
            .Select(x => x.Value)
            .Where(x => x.TryGetProperty("hash", out _))
            .ToList();

        // Each hash serves as the file name, the progress name and the expected SHA-1. Asset names
        // that share a hash map to one path and are downloaded only once by DownloadAllAsync.
        var downloads = assetEntries
            .Select(entry => entry.GetProperty("hash").GetString())
            .Where(hash => !string.IsNullOrWhiteSpace(hash) && hash!.Length >= 2)
            .Select(hash =>
            {
                // Example: a hash beginning "3f" is stored at objects/3f/<hash> and fetched from
                // the resource base plus "/3f/<hash>". The containment check just below drops any
                // hash whose path would leave objects.
                var officialUrl = $"{ResourceObjectBaseUrl}/{hash![..2]}/{hash}";
                return new FileDownload(
                    hash!,
                    ResolveMirrorUrl(mirrorBaseUrl, officialUrl),
                    Path.Combine(objectsDirectory, hash[..2], hash),
                    hash);
            })
            .Where(download => IsWithinDirectory(objectsDirectory, download.LocalPath))
            .ToList();

        await DownloadAllAsync(
            downloads,
            MinecraftInstallStage.DownloadAssets,
            forceRedownload,
            progress,
            cancellationToken);

        return new MinecraftAssetIndex(assetId, indexPath, assetEntries.Count);
    }

    /// <summary>
    /// A lazy iterator: nothing is read until it is enumerated. A library with a downloads block
    /// can yield its artifact as non-native and, when the current OS has a classifier present under
    /// classifiers, a native entry named "name:classifier". Libraries without downloads are yielded
    /// only when a legacy base URL is given, with no SHA-1 and size 0, so their files are accepted
    /// without verification.
    /// </summary>
    private static IEnumerable<LibraryDownload> CollectLibraries(
        JsonElement versionRoot,
        string gameDirectory,
        string? legacyFmlLibraryBaseUrl)
    {
        if (!versionRoot.TryGetProperty("libraries", out var libraries))
        {
            yield break;
        }

        if (libraries.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        // The OS name is read once per enumeration and reused for every rule check and classifier
        // lookup.
        var osName = GetMojangOsName();
        foreach (var library in libraries.EnumerateArray())
        {
            if (!IsLibraryAllowed(library, osName))
            {
                continue;
            }

            // A library without a name string is still processed, under the name "unknown".
            var name = TryGetString(library, "name") ?? "unknown";
            if (library.TryGetProperty("downloads", out var downloads))
            {
                if (downloads.TryGetProperty("artifact", out var artifact) &&
                    TryCreateDownload(name, artifact, gameDirectory, false, out var artifactDownload))
                {
                    yield return artifactDownload!;
                }

                if (TryResolveNativeClassifier(library, osName, out var classifier) &&
                    downloads.TryGetProperty("classifiers", out var classifiers) &&
                    classifiers.TryGetProperty(classifier, out var nativeArtifact) &&
                    TryCreateDownload(name + ":" + classifier, nativeArtifact, gameDirectory, true, out var nativeDownload))
                {
                    yield return nativeDownload!;
                }
            }
            else if (!string.IsNullOrWhiteSpace(legacyFmlLibraryBaseUrl))
            {
                var mavenPath = MavenPathFromName(name);
                var legacyLocalPath = Path.Combine(gameDirectory, "libraries", mavenPath);
                if (!IsWithinDirectory(Path.Combine(gameDirectory, "libraries"), legacyLocalPath))
                {
                    continue;
                }

                // Backslashes from MavenPathFromName on Windows become slashes for the URL. A
                // trailing slash on the base is trimmed so exactly one separates base and path.
                var url = legacyFmlLibraryBaseUrl.TrimEnd('/') + "/" + mavenPath.Replace('\\', '/');
                yield return new LibraryDownload(
                    name,
                    url,
                    legacyLocalPath,
                    null,
                    0,
                    false);
            }
        }
    }

    /// <summary>
    /// Пути библиотек без блока <c>downloads</c>: локальный путь строится из maven-имени.
    /// </summary>
    private static IEnumerable<string> CollectMavenOnlyLibraryPaths(JsonElement versionRoot, string gameDirectory)
    {
        if (!versionRoot.TryGetProperty("libraries", out var libraries) ||
            libraries.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        var osName = GetMojangOsName();
        foreach (var library in libraries.EnumerateArray())
        {
            // Libraries with a downloads block are skipped because CollectLibraries already yields
            // their paths.
            if (library.TryGetProperty("downloads", out _))
            {
                continue;
            }

            if (!IsLibraryAllowed(library, osName))
            {
                continue;
            }

            var name = TryGetString(library, "name");
            if (!string.IsNullOrEmpty(name))
            {
                var mavenLocalPath = Path.Combine(gameDirectory, "libraries", MavenPathFromName(name));
                if (IsWithinDirectory(Path.Combine(gameDirectory, "libraries"), mavenLocalPath))
                {
                    yield return mavenLocalPath;
                }
            }
        }
    }

    /// <summary>
    /// Looks up natives[osName]. For example, on 64-bit Windows the value "natives-windows-${arch}"
    /// becomes "natives-windows-64". A missing entry, a non-string value or a blank result means
    /// the library has no native for this OS.
    /// </summary>
    private static bool TryResolveNativeClassifier(
        JsonElement library,
        string osName,
        out string classifier)
    {
        classifier = string.Empty;
        if (!library.TryGetProperty("natives", out var natives) ||
            natives.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        if (!natives.TryGetProperty(osName, out var classifierValue) ||
            classifierValue.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        classifier = classifierValue.GetString()!
            .Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32", StringComparison.OrdinalIgnoreCase);
        return !string.IsNullOrWhiteSpace(classifier);
    }

    /// <summary>
    /// A missing rules array means allowed. Otherwise rules apply in order and the last matching
    /// one decides. A rule with no os, or a blank os name, matches every OS, and any action other
    /// than "allow" disallows. An empty array, or one where nothing matches, gives false. Example:
    /// [allow, disallow os=osx] is false on osx and true on windows.
    /// </summary>
    private static bool IsLibraryAllowed(JsonElement library, string osName)
    {
        if (!library.TryGetProperty("rules", out var rules) ||
            rules.ValueKind != JsonValueKind.Array)
        {
            return true;
        }

        bool? allowed = null;
        foreach (var rule in rules.EnumerateArray())
        {
            var action = TryGetString(rule, "action");
            var matches = true;

            if (rule.TryGetProperty("os", out var os) && os.ValueKind == JsonValueKind.Object)
            {
                var name = TryGetString(os, "name");
                if (!string.IsNullOrWhiteSpace(name) &&
                    !name.Equals(osName, StringComparison.OrdinalIgnoreCase))
                {
                    matches = false;
                }
            }

            if (matches)
            {
                allowed = action?.Equals("allow", StringComparison.OrdinalIgnoreCase) == true;
            }
        }

        return allowed == true;
    }

    /// <summary>
    /// Both url and path are required, while sha1 and size are optional. The slash-separated path
    /// is converted to the local separator and must stay under libraries, or no download is
    /// created.
    /// </summary>
    private static bool TryCreateDownload(
        string name,
        JsonElement artifact,
        string gameDirectory,
        bool isNative,
        out LibraryDownload? download)
    {
        download = null;
        var url = TryGetString(artifact, "url");
        var mavenPath = TryGetString(artifact, "path");
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(mavenPath))
        {
            return false;
        }

        var sha1 = TryGetString(artifact, "sha1");
        var size = GetInt64OrZero(artifact, "size");
        var localPath = Path.Combine(gameDirectory, "libraries", mavenPath.Replace('/', Path.DirectorySeparatorChar));
        if (!IsWithinDirectory(Path.Combine(gameDirectory, "libraries"), localPath))
        {
            return false;
        }

        download = new LibraryDownload(name, url, localPath, sha1, size, isNative);
        return true;
    }

    /// <summary>
    /// Both paths are made absolute, and the base gets a trailing separator so a sibling such as
    /// "libraries2" does not pass as inside "libraries". The base path itself also fails, since it
    /// lacks that separator. Case is ignored only on Windows.
    /// </summary>
    private static bool IsWithinDirectory(string baseDirectory, string path)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var basePath = Path.GetFullPath(baseDirectory);
        if (!Path.EndsInDirectorySeparator(basePath))
        {
            basePath += Path.DirectorySeparatorChar;
        }

        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(basePath, comparison);
    }

    /// <summary>
    /// Reads downloads[key]. For key "client" this yields the client jar URL with optional sha1 and
    /// size. A missing or blank url means no download.
    /// </summary>
    private static bool TryGetDownload(
        JsonElement root,
        string key,
        out MojangDownload download)
    {
        download = default;
        if (!root.TryGetProperty("downloads", out var downloads) ||
            !downloads.TryGetProperty(key, out var value))
        {
            return false;
        }

        var url = TryGetString(value, "url");
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        download = new MojangDownload(url, TryGetString(value, "sha1"), GetInt64OrZero(value, "size"));
        return true;
    }

    /// <summary>
    /// The assetIndex object needs non-blank id and url strings, and sha1 may be absent.
    /// </summary>
    private static bool TryGetAssetIndex(JsonElement root, out string id, out string url, out string? sha1)
    {
        id = string.Empty;
        url = string.Empty;
        sha1 = null;
        if (!root.TryGetProperty("assetIndex", out var assetIndex) ||
            assetIndex.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        id = TryGetString(assetIndex, "id") ?? string.Empty;
        url = TryGetString(assetIndex, "url") ?? string.Empty;
        sha1 = TryGetString(assetIndex, "sha1");
        return !string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(url);
    }

    /// <summary>
    /// Parses straight from the response stream. The caller owns the returned document and must
    /// dispose it.
    /// </summary>
    private async Task<JsonDocument> DownloadJsonAsync(string url, CancellationToken cancellationToken)
    {
        await using var stream = await _httpClient.GetStreamAsync(url, cancellationToken);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Files are de-duplicated by local path, ignoring case, before counting, so totals reflect
    /// distinct files. A report of 0 of N is sent first. After that, each finished file reports the
    /// running count, and since workers run concurrently these reports can be issued from several
    /// threads at once.
    /// </summary>
    private async Task DownloadAllAsync(
        IReadOnlyList<FileDownload> files,
        MinecraftInstallStage stage,
        bool forceRedownload,
        IProgress<MinecraftInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        var uniqueFiles = files
            .DistinctBy(file => file.LocalPath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var completed = 0;
        // With an empty list the name is empty and the total is 0, which Report turns into 0
        // percent.
        Report(progress, stage, uniqueFiles.FirstOrDefault()?.Name ?? string.Empty, 0, uniqueFiles.Count);

        // Число потоков задаётся через MinecraftInstallRequest.MaxParallelDownloads (1-16); 0 -> дефолт 8.
        var maxParallel = DownloadParallelism.Value;
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxParallel > 0 ? maxParallel : 8,
            CancellationToken = cancellationToken
        };

        // A file that still fails after its own retries stops the remaining iterations, and its
        // exception surfaces from this await. Files already moved into place remain on disk.
        await Parallel.ForEachAsync(uniqueFiles, parallelOptions, async (file, token) =>
        {
            await DownloadFileAsync(file.Url, file.LocalPath, file.Sha1, forceRedownload, token);
            var current = Interlocked.Increment(ref completed);
            Report(progress, stage, file.Name, current, uniqueFiles.Count);
        });
    }

    /// <summary>
    /// Скачивает один файл Minecraft с проверкой SHA-1 и повторными попытками (<see cref="DownloadAttempts"/>):
    /// обрыв, сетевой сбой или неверный SHA-1 приводят к новой попытке.
    /// </summary>
    private async Task DownloadFileAsync(
        string url,
        string targetPath,
        string? expectedSha1,
        bool forceRedownload,
        CancellationToken cancellationToken)
    {
        // Attempts 1 and 2 swallow an I/O error, an HTTP error or a SHA-1 mismatch and loop again
        // at once, with no delay. On attempt 3 the filters fail and the exception propagates.
        // Cancellation and all other exception types are not caught and end the loop immediately.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await DownloadFileOnceAsync(url, targetPath, expectedSha1, forceRedownload, cancellationToken);
                return;
            }
            catch (IOException) when (attempt < DownloadAttempts) { }
            catch (HttpRequestException) when (attempt < DownloadAttempts) { }
            catch (InvalidDataException) when (attempt < DownloadAttempts) { } // неверный SHA-1 — попробовать ещё раз
        }
    }

    private async Task DownloadFileOnceAsync(
        string url,
        string targetPath,
        string? expectedSha1,
        bool forceRedownload,
        CancellationToken cancellationToken)
    {
        // The parent folder must exist before the side file is created and moved.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        // With no expected SHA-1, IsSha1ValidAsync returns true, so any existing file is kept
        // whatever its content unless ForceRedownload is set.
        if (!forceRedownload && File.Exists(targetPath) &&
            await IsSha1ValidAsync(targetPath, expectedSha1, cancellationToken))
        {
            return;
        }

        // Data goes to a side file that replaces the target only after it passes the check. The
        // target therefore never holds a partial or mismatching download.
        var tempPath = targetPath + ".download";
        try
        {
            // ResponseHeadersRead lets the body stream rather than buffer. A non-success status
            // throws HttpRequestException, which the retry loop handles.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // The using block closes the side file before hashing and moving, so its data is
            // flushed and the handle is released.
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(tempPath))
            {
                await StallAwareCopy.CopyAsync(source, target, cancellationToken, _downloadStallTimeout, null);
            }

            if (!await IsSha1ValidAsync(tempPath, expectedSha1, cancellationToken))
            {
                throw new InvalidDataException($"SHA-1 mismatch for {Path.GetFileName(targetPath)}.");
            }

            // Overwrite replaces a stale or corrupted target, which is also how ForceRedownload
            // takes effect.
            File.Move(tempPath, targetPath, overwrite: true);
        }
        catch
        {
            // Cleanup errors are ignored so that the original exception is the one rethrown.
            try { File.Delete(tempPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// A blank expected hash counts as valid. Otherwise the file is hashed and the hex is compared
    /// ignoring case, since Convert.ToHexString produces uppercase whatever case the expected value
    /// uses.
    /// </summary>
    private static async Task<bool> IsSha1ValidAsync(
        string filePath,
        string? expectedSha1,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expectedSha1))
        {
            return true;
        }

        await using var stream = File.OpenRead(filePath);
        var hashBytes = await System.Security.Cryptography.SHA1.HashDataAsync(stream, cancellationToken);
        var actualSha1 = Convert.ToHexString(hashBytes);
        return actualSha1.Equals(expectedSha1, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing archive is skipped silently. Entries with an empty Name (folders), anything under
    /// META-INF, and entries that ArchivePathGuard.TryGetSafeDestination rejects are skipped. The
    /// rest keep their relative folders under the target.
    /// </summary>
    private static void ExtractNativeArchive(string archivePath, string targetDirectory)
    {
        if (!File.Exists(archivePath))
        {
            return;
        }

        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                continue;
            }

            var entryName = entry.FullName.Replace('\\', '/');
            if (entryName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!ArchivePathGuard.TryGetSafeDestination(targetDirectory, entryName, out var destinationPath))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            entry.ExtractToFile(destinationPath, overwrite: true);
        }
    }

    /// <summary>
    /// Returns the url of the first version whose id matches ignoring case, or null when versions
    /// is missing or not an array.
    /// </summary>
    private static string? FindVersionUrl(JsonElement manifestRoot, string versionId)
    {
        if (!manifestRoot.TryGetProperty("versions", out var versions) ||
            versions.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var version in versions.EnumerateArray())
        {
            if (TryGetString(version, "id")?.Equals(versionId, StringComparison.OrdinalIgnoreCase) == true)
            {
                return TryGetString(version, "url");
            }
        }

        return null;
    }

    /// <summary>
    /// Maps "group:artifact:version" to group folders, then artifact, version and
    /// "artifact-version.jar". For example, "a.b:c:1.0" becomes a/b/c/1.0/c-1.0.jar. Parts after
    /// the third are ignored. Names with fewer than three parts just swap colons for separators and
    /// add ".jar", so "x:y" becomes x/y.jar.
    /// </summary>
    private static string MavenPathFromName(string name)
    {
        var parts = name.Split(':');
        if (parts.Length < 3)
        {
            return name.Replace(':', Path.DirectorySeparatorChar) + ".jar";
        }

        var group = parts[0].Replace('.', Path.DirectorySeparatorChar);
        var artifact = parts[1];
        var version = parts[2];
        return Path.Combine(group, artifact, version, artifact + "-" + version + ".jar");
    }

    /// <summary>
    /// Заменяет хост Mojang/Minecraft на настроенный <paramref name="mirrorBaseUrl"/>,
    /// сохраняя путь. Сторонние URL (Forge maven и т.п.) не трогаются.
    /// </summary>
    private static string ResolveMirrorUrl(string? mirrorBaseUrl, string officialUrl)
    {
        // A slash is appended so the mirror's own path is kept as a prefix. Without it, combining
        // a base ending in "/mc" with a relative path would replace the "mc" segment. An
        // unparseable or blank mirror falls back to the official URL.
        if (string.IsNullOrWhiteSpace(mirrorBaseUrl) ||
            !Uri.TryCreate(mirrorBaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var mirror))
        {
            return officialUrl;
        }

        if (!Uri.TryCreate(officialUrl, UriKind.Absolute, out var official))
        {
            return officialUrl;
        }

        // The host check is a substring match, so every subdomain of the two domains is
        // redirected. The query and fragment of the official URL are dropped, because only
        // AbsolutePath is carried over.
        if (official.Host.Contains("mojang.com", StringComparison.OrdinalIgnoreCase) ||
            official.Host.Contains("minecraft.net", StringComparison.OrdinalIgnoreCase))
        {
            var path = official.AbsolutePath.TrimStart('/');
            return new Uri(mirror, path).ToString();
        }

        return officialUrl;
    }

    /// <summary>
    /// Any OS other than Windows or macOS is treated as Linux for rules and native classifiers.
    /// </summary>
    private static string GetMojangOsName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "windows";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "osx";
        return "linux";
    }

    /// <summary>
    /// Non-string values such as numbers count as absent.
    /// </summary>
    private static string? TryGetString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// A missing property gives 0, as does a number that does not fit in a long or has a fraction.
    /// </summary>
    private static long GetInt64OrZero(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) && value.TryGetInt64(out var number)
            ? number
            : 0;
    }

    /// <summary>
    /// Percent is completed over total, clamped to 0..1, so 3 of 12 gives 0.25. A total of 0 or
    /// less gives 0 instead of dividing by zero.
    /// </summary>
    private static void Report(
        IProgress<MinecraftInstallProgress>? progress,
        MinecraftInstallStage stage,
        string message,
        int completed,
        int total)
    {
        var percent = total <= 0 ? 0 : Math.Clamp(completed / (double)total, 0, 1);
        progress?.Report(new MinecraftInstallProgress(stage, message, completed, total, percent));
    }

    /// <summary>
    /// Built from a downloads entry of the version JSON; InstallAsync reads only Url and Sha1.
    /// </summary>
    private readonly record struct MojangDownload(string Url, string? Sha1, long SizeBytes);

    /// <summary>
    /// One library file to fetch. LocalPath lies under libraries, Sha1 is null for unverified
    /// legacy entries, and IsNative marks archives to extract rather than put on the classpath.
    /// </summary>
    private sealed record LibraryDownload(
        string Name,
        string Url,
        string LocalPath,
        string? Sha1,
        long SizeBytes,
        bool IsNative);

    /// <summary>
    /// The unit of work for DownloadAllAsync; a null Sha1 means the file is accepted without
    /// verification.
    /// </summary>
    private sealed record FileDownload(
        string Name,
        string Url,
        string LocalPath,
        string? Sha1);
}
