/*
 * Installs a content pack described by a signed manifest into an instance directory.
 * InstallCoreAsync loads settings, fetches and verifies the manifest, selects the artifacts for
 * the requested type, key and version, checks the instance root for reparse points, and stops
 * early if an earlier interrupted commit still needs recovery. Each artifact is downloaded into a
 * per-run staging folder and checked against its size and SHA-256. A primary zip is then
 * extracted, and any other file is copied, into a "tree" folder that mirrors the instance layout.
 * PlanCommit and FtBuildPackage.Prepare turn that tree into writes and removals, which
 * ContentCommitTransaction applies together with a JSON install record. Failures become
 * ContentInstallResult codes, and staging is deleted unless a journal remains for recovery.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SyneNix.Core.Models.Launcher;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Launcher;
using SyneNix.Core.Localization;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Services.External.CalbeTiaApi;
using SyneNix.Infrastructure.Services.Http;
using SyneNix.Infrastructure.Security.Archives;
using SyneNix.Infrastructure.Persistence.Storage;
using Microsoft.Extensions.Logging;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaLauncher;

public sealed class ContentInstallService : IContentInstallService
{
    /// <summary>
    /// Parent of the per-run staging folders inside the instance root; SafeDestination refuses any
    /// content path that starts with this folder.
    /// </summary>
    private const string StagingFolder = ".ft-staging";
    /// <summary>
    /// Holds one install record per type-and-key pair; content paths may not target it either.
    /// </summary>
    private const string RecordsFolder = ".ft-content";

    private readonly HttpClient _httpClient;
    private readonly ISettingsService _settingsService;
    private readonly ILauncherManifestService _manifestService;
    private readonly ILauncherManifestVerifier _manifestVerifier;
    private readonly IAccessTokenProvider _tokenProvider;
    private readonly ILogger<ContentInstallService> _logger;

    public ContentInstallService(HttpClient httpClient, ISettingsService settingsService, ILauncherManifestService manifestService, ILauncherManifestVerifier manifestVerifier, IAccessTokenProvider accessTokenProvider, ILogger<ContentInstallService> logger)
    { _httpClient = httpClient; _settingsService = settingsService; _manifestService = manifestService; _manifestVerifier = manifestVerifier; _tokenProvider = accessTokenProvider; _logger = logger; }

    /// <summary>
    /// Leaves the version open, so InstallCoreAsync picks the highest-ranked version the manifest
    /// publishes.
    /// </summary>
    public Task<ContentInstallResult> InstallAsync(string contentType, string contentKey, string instanceDirectory,
        IProgress<double>? progress, CancellationToken cancellationToken)
        => InstallCoreAsync(contentType, contentKey, requestedVersion: null, instanceDirectory, progress, cancellationToken);

    /// <summary>
    /// Pins an exact version; if the manifest does not publish it, the install fails instead of
    /// falling back to another version.
    /// </summary>
    public Task<ContentInstallResult> InstallVersionAsync(string contentType, string contentKey,
        string version, string instanceDirectory, IProgress<double>? progress, CancellationToken cancellationToken)
        => InstallCoreAsync(contentType, contentKey, version, instanceDirectory, progress, cancellationToken);

    private async Task<ContentInstallResult> InstallCoreAsync(string contentType, string contentKey, string? requestedVersion,
        string instanceDirectory, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Whitespace-only values count as missing, so nothing is fetched for an empty request.
        if (string.IsNullOrWhiteSpace(contentType) || string.IsNullOrWhiteSpace(contentKey) || string.IsNullOrWhiteSpace(instanceDirectory))
            return ContentInstallResult.Fail("CONTENT_INVALID_REQUEST", Loc.T("Тип, ключ контента и каталог сборки обязательны."));

        var settings = await _settingsService.LoadAsync(cancellationToken);
        var manifest = await _manifestService.GetPublicManifestAsync(cancellationToken);
        if (manifest is null) return ContentInstallResult.Fail("CONTENT_MANIFEST_UNAVAILABLE", Loc.T("FT Launcher API не вернул манифест."));
        var keys = await _manifestService.GetManifestKeysAsync(cancellationToken);
        // Verification runs before any artifact field is read, so the sizes, hashes and URLs used
        // later all come from a manifest that passed the signature check.
        var verification = await _manifestVerifier.VerifyAsync(manifest, keys, cancellationToken);
        if (!verification.IsValid)
        {
            _logger.LogWarning("Content manifest rejected: {Code} {Message}", verification.Code, verification.Message);
            return ContentInstallResult.Fail("CONTENT_MANIFEST_UNTRUSTED", Loc.T("Каталог CalbeTia прислал данные, подпись которых не сходится, — файлы не устанавливаются. ") + Loc.F("Повторите позже; если ошибка повторится, сообщите в поддержку (код {0}).", verification.Code));
        }
        // Type matches case-insensitively but the key is ordinal: "Modpack" matches "modpack",
        // while key "Pack" does not match "pack".
        var artifacts = manifest.Artifacts.Where(artifact =>
            string.Equals(artifact.Type, contentType, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(artifact.ContentKey, contentKey, StringComparison.Ordinal)).ToList();
        if (artifacts.Count == 0)
            return ContentInstallResult.Fail("CONTENT_NOT_FOUND", Loc.F("Контент '{0}' не опубликован в манифесте.", contentKey));
        // Ranking example: versions "1.10", "1.9" and "beta" parse to 1.10, 1.9 and 0.0 (the
        // fallback), so "1.10" wins; when "alpha" and "beta" both fall back to 0.0, the ordinal
        // tiebreak picks "beta".
        var chosenVersion = requestedVersion ?? artifacts.Select(item => item.Version).Distinct(StringComparer.Ordinal)
            .OrderByDescending(value => Version.TryParse(value, out var parsed) ? parsed : new Version(0, 0))
            .ThenByDescending(value => value, StringComparer.Ordinal).FirstOrDefault();
        // Without a requested version, chosenVersion comes from these artifacts, so only an
        // explicitly requested but unpublished version reaches the failure below.
        artifacts = artifacts.Where(item => string.Equals(item.Version, chosenVersion, StringComparison.Ordinal)).ToList();
        if (artifacts.Count == 0)
            return ContentInstallResult.Fail("CONTENT_VERSION_NOT_FOUND", Loc.F("Версия {0} контента «{1}» не опубликована. Другая версия не устанавливается.", requestedVersion!, contentKey));

        // Full path with no trailing separator, so every later Combine and relative-path check
        // starts from one canonical root.
        var instanceRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(instanceDirectory));
        try
        {
            // Both checks run before CreateDirectory, so nothing is created through a linked
            // folder; an IOException from either becomes INSTANCE_ROOT_UNSAFE.
            InstanceRootGuard.EnsureNoReparsePoints(instanceRoot);
            InstanceRootGuard.EnsureNoReparsePoints(Path.Combine(instanceRoot, StagingFolder));
        }
        catch (IOException)
        {
            return ContentInstallResult.Fail("INSTANCE_ROOT_UNSAFE", Loc.T("Каталог сборки или установки содержит ссылку либо недоступен для безопасной проверки. Файлы оставлены на месте."));
        }
        Directory.CreateDirectory(instanceRoot);
        // Pending transactions are recovered before a new staging folder exists. If any remain,
        // this install stops and reports the first folder, so a new commit never overwrites an
        // unrestored backup.
        var recovered = await ContentCommitTransaction.RecoverPendingAsync(
            instanceRoot, Path.Combine(instanceRoot, StagingFolder));
        if (recovered.Count > 0)
            return ContentInstallResult.RecoveryRequired(
                RecoveryMessage(recovered[0]), recovered[0]);
        // A fresh GUID folder per run keeps repeated attempts from sharing downloads or trees.
        var staging = Path.Combine(instanceRoot, StagingFolder, Guid.NewGuid().ToString("N"));
        var tree = Path.Combine(staging, "tree");
        try
        {
            for (var index = 0; index < artifacts.Count; index++)
            {
                var artifact = artifacts[index];
                try
                {
                    // Only a ContentInstallException from an optional artifact is swallowed below;
                    // exceptions from required artifacts, and other exception types from any
                    // artifact, reach the outer handlers.
                    await StageArtifactAsync(settings, artifact, staging, tree, index, cancellationToken);
                }
                catch (ContentInstallException) when (!artifact.Required)
                {
                    // An optional companion file that is missing or corrupt must not abort the whole pack:
                    // the primary archive is the critical part. Skip it and carry on.
                    _logger.LogWarning("Optional content file {File} of {ContentKey} was skipped.", artifact.FileName, contentKey);
                }
                // The denominator reserves one share for the commit: with 3 artifacts the reports
                // are 0.25, 0.5 and 0.75, then 1 after the commit.
                progress?.Report((index + 1d) / (artifacts.Count + 1));
            }

            // Fails with CONTENT_EMPTY when staging produced no files, for example when every
            // artifact was optional and skipped.
            var plannedFiles = PlanCommit(tree, instanceRoot);
            // Records are scoped by type AND key together: a modpack and a plugin that happen to share a
            // content key must not share (and overwrite) one another's file list.
            var recordRelativePath = Path.Combine(RecordsFolder, contentType + "-" + contentKey + ".json");
            FtBuildPackage.Plan build;
            try
            {
                // The record path goes through SafeChildPath, so Prepare receives a location kept
                // inside the instance root.
                build = FtBuildPackage.Prepare(
                    tree, instanceRoot, InstanceRootGuard.SafeChildPath(instanceRoot, recordRelativePath),
                    plannedFiles);
            }
            catch (Exception error) when (error is InvalidDataException or JsonException)
            {
                // Rethrown as ContentInstallException so the outer handler reports
                // CONTENT_PACKAGE_INVALID; a bare InvalidDataException would otherwise be reported
                // as CONTENT_WRITE_FAILED.
                throw new ContentInstallException("CONTENT_PACKAGE_INVALID", Loc.T("Описание файлов сборки повреждено или не соответствует пакету. Файлы игрока сохранены."));
            }
            // Prepare's writes replace the list from PlanCommit, so the commit and the record both
            // use the prepared plan.
            plannedFiles = build.Writes.ToList();
            // Forward slashes make the recorded file list independent of the platform's separator.
            var installed = plannedFiles.Select(file => file.Target.Replace('\\', '/')).ToList();
            // Every remaining artifact has chosenVersion, so the first one's version stands for
            // the whole pack.
            var installRecord = new InstallRecord(contentType, contentKey, artifacts[0].Version, DateTimeOffset.UtcNow,
                installed, build.ManagedFiles);
            var transaction = new ContentCommitTransaction(instanceRoot, staging);
            // The record is written through the callback inside the commit, so it is part of the
            // same transaction as the file writes and the removals.
            await transaction.CommitAsync(plannedFiles, recordRelativePath,
                path => JsonFileStore.WriteAsync(path, installRecord), cancellationToken,
                build.Removals);
            progress?.Report(1d);
            _logger.LogInformation("Installed {Type}/{ContentKey} {Version}: {Count} files.", contentType, contentKey, artifacts[0].Version, installed.Count);
            return new ContentInstallResult(true, null, null, artifacts[0].Version, installed);
        }
        catch (ContentRecoveryRequiredException error)
        {
            // Handled before ContentInstallException so that a failed rollback reports its backup
            // folder instead of a plain error code.
            _logger.LogError(error, "Content install {ContentKey} failed and the previous files could not be restored.", contentKey);
            return ContentInstallResult.RecoveryRequired(
                RecoveryMessage(error.TransactionFolder), error.TransactionFolder);
        }
        catch (ContentInstallException error)
        {
            _logger.LogWarning("Content install {ContentKey} failed: {Code}", contentKey, error.Code);
            return ContentInstallResult.Fail(error.Code, error.Message);
        }
        catch (HttpRequestException)
        {
            return ContentInstallResult.Fail("CONTENT_NETWORK", Loc.T("Не удалось загрузить файлы контента: нет связи с сервером CalbeTia. Проверьте подключение к интернету и повторите."));
        }
        catch (Exception exception) when (exception is TimeoutException || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return ContentInstallResult.Fail("CONTENT_TIMEOUT", Loc.T("Сервер не ответил вовремя при загрузке контента. Повторите через минуту; уже скачанное не потеряется."));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogWarning(exception, "Content install {ContentKey} could not write files.", contentKey);
            return ContentInstallResult.Fail("CONTENT_WRITE_FAILED", StorageFailure.Describe(exception, Loc.T("файлы контента")) + Loc.T(" Предыдущее состояние сборки восстановлено."));
        }
        finally
        {
            // A nonempty staging folder whose journal still exists is a failed commit's rollback source; keep it
            // for the next launch to recover instead of discarding the only extracted copy of the pack.
            if (!File.Exists(Path.Combine(staging, "journal.json")))
                TryDelete(staging);
        }
    }

    /// <summary>
    /// Checks the hash format before downloading, so an artifact that cannot be verified is never
    /// fetched.
    /// </summary>
    private async Task StageArtifactAsync(SyneNix.Core.Models.Settings.LauncherSettings settings,
        LauncherArtifact artifact, string staging, string tree, int index, CancellationToken cancellationToken)
    {
        if (!IsSha256(artifact.Sha256)) throw new ContentInstallException("CONTENT_HASH_MISSING", Loc.F("Для файла {0} не опубликован SHA-256.", artifact.FileName));
        // Downloads are named by index rather than by FileName, so manifest names cannot collide
        // or escape the downloads folder.
        var download = Path.Combine(staging, "downloads", $"{index}.bin"); Directory.CreateDirectory(Path.GetDirectoryName(download)!);
        await DownloadAsync(settings, artifact, download, cancellationToken);
        var info = new FileInfo(download);
        // A SizeBytes of zero or less skips the size check; the hash check still applies.
        if (artifact.SizeBytes > 0 && info.Length != artifact.SizeBytes) throw new ContentInstallException("CONTENT_SIZE_MISMATCH", Loc.F("Размер файла {0} не совпадает с манифестом.", artifact.FileName));
        await using (var stream = File.OpenRead(download))
        {
            // Convert.ToHexString produces uppercase, so the comparison ignores case to accept
            // lowercase hashes from the manifest.
            var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken));
            if (!hash.Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase)) throw new ContentInstallException("CONTENT_HASH_MISMATCH", Loc.F("SHA-256 файла {0} не совпадает с подписанным манифестом.", artifact.FileName));
        }
        // Only a primary artifact ending in .zip is unpacked; any other file, including a
        // non-primary zip, is copied whole to its FileName under the tree.
        if (string.Equals(artifact.Kind, "primary", StringComparison.OrdinalIgnoreCase) && artifact.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ExtractPackage(download, tree);
        else { var destination = SafeDestination(tree, artifact.FileName); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); File.Copy(download, destination, overwrite: true); }
    }

    /// <summary>
    /// The URL comes from a download ticket, from an absolute DownloadUrl, or from a relative
    /// DownloadUrl resolved against the API base URL.
    /// </summary>
    private async Task DownloadAsync(SyneNix.Core.Models.Settings.LauncherSettings settings, LauncherArtifact artifact, string target, CancellationToken cancellationToken)
    {
        Uri url; string? ticket = null;
        if (artifact.RequiresDownloadTicket) (url, ticket) = await IssueTicketAsync(settings, artifact, cancellationToken);
        else if (!Uri.TryCreate(artifact.DownloadUrl, UriKind.Absolute, out url!)) url = ApiEndpoint.Build(settings.SyneNixApiBaseUrl, artifact.DownloadUrl);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (ticket is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ticket);
        // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
        // artifact in memory.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // A 403 gets its own code before the shared 502/503/504 check and the generic status
        // failure.
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new ContentInstallException("CONTENT_DOWNLOAD_FORBIDDEN", Loc.T("Сервер запретил загрузку: требуется доступ к контенту."));
        ThrowIfServerUnavailable(response);
        if (!response.IsSuccessStatusCode) throw new ContentInstallException("CONTENT_DOWNLOAD_FAILED", Loc.F("Загрузка {0} завершилась с HTTP {1}.", artifact.FileName, (int)response.StatusCode));
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = File.Create(target);
        await StallAwareCopy.CopyAsync(input, output, cancellationToken);
    }

    private static void ThrowIfServerUnavailable(HttpResponseMessage response)
    {
        // Only these three statuses map to the retryable CONTENT_SERVER_UNAVAILABLE; every other
        // failure is left to the caller's own status check.
        if (response.StatusCode is HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
            throw new ContentInstallException("CONTENT_SERVER_UNAVAILABLE", Loc.T("Сервер контента временно недоступен. Повторите через минуту; уже скачанное не потеряется."));
    }

    /// <summary>
    /// Requests a download ticket for the artifact's type, key and version, using the user's access
    /// token as bearer, and returns the URL the ticket points to.
    /// </summary>
    private async Task<(Uri Url, string? Ticket)> IssueTicketAsync(SyneNix.Core.Models.Settings.LauncherSettings settings,
        LauncherArtifact artifact, CancellationToken cancellationToken)
    {
        var token = await _tokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token)) throw new ContentInstallException("CONTENT_SIGN_IN_REQUIRED", Loc.T("Для этого контента требуется вход в FT-аккаунт."));
        if (!Uri.TryCreate(settings.FtContentApiBaseUrl, UriKind.Absolute, out _)) throw new ContentInstallException("CONTENT_API_NOT_CONFIGURED", Loc.T("Адрес FT Content API не задан."));
        using var request = new HttpRequestMessage(HttpMethod.Post,
            ApiEndpoint.Build(settings.FtContentApiBaseUrl, "api/v1/content/me/download-tickets")) { Content = JsonContent.Create(new { type = artifact.Type, contentKey = artifact.ContentKey, version = artifact.Version }) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Status order matters: 403 means not owned, 401 means a new sign-in is needed, then
        // server outages, then any other failure.
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new ContentInstallException("CONTENT_NOT_OWNED", Loc.T("Контент не приобретён или недоступен для этого аккаунта."));
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new ContentInstallException("CONTENT_SIGN_IN_REQUIRED", Loc.T("Сессия FT истекла. Войдите заново."));
        ThrowIfServerUnavailable(response);
        if (!response.IsSuccessStatusCode) throw new ContentInstallException("CONTENT_TICKET_FAILED", Loc.F("Не удалось получить ссылку на загрузку (HTTP {0}).", (int)response.StatusCode));
        var ticket = await response.Content.ReadFromJsonAsync<TicketResponse>(cancellationToken) ?? throw new ContentInstallException("CONTENT_TICKET_FAILED", Loc.T("Пустой ответ на запрос ссылки загрузки."));
        // A missing or null decryption field means plain content; any other JSON value, even false
        // or an empty object, is rejected.
        if (ticket.Decryption.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            throw new ContentInstallException("CONTENT_ENCRYPTED_UNSUPPORTED", Loc.T("Зашифрованный контент пока не поддерживается этой версией Launcher."));
        }
        // The ticket must name the signed manifest's hash, so a ticket cannot redirect the
        // download to a different file; the downloaded bytes are hashed again afterwards anyway.
        if (!string.Equals(ticket.ArtifactSha256, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new ContentInstallException("CONTENT_HASH_MISMATCH", Loc.T("Ссылка загрузки относится к другой версии файла."));
        // A relative ticket URL is resolved against the content API base, not the general API
        // base.
        var url = Uri.TryCreate(ticket.DownloadUrl, UriKind.Absolute, out var absolute) ? absolute : ApiEndpoint.Build(settings.FtContentApiBaseUrl, ticket.DownloadUrl);
        return (url, null);
    }

    /// <summary>
    /// Entries with an empty Name are directory entries and are skipped. ToList computes and
    /// validates every destination before anything is extracted, so one unsafe entry rejects the
    /// archive with no file written.
    /// </summary>
    private static void ExtractPackage(string archivePath, string tree)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(archivePath);
        foreach (var (entry, destination) in archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).Select(entry => (entry, SafeDestination(tree, entry.FullName))).ToList()) { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); entry.ExtractToFile(destination, overwrite: true); }
    }

    private static string SafeDestination(string root, string relativePath)
    {
        // Example: "\\mods\\a.jar" becomes "mods/a.jar", so leading slashes and backslashes cannot
        // turn the path absolute or slip past the prefix checks below.
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        // The install root now holds our private transaction folders, so a content file must never be able
        // to address .ft-staging or .ft-content as its destination — overwriting a journal it inherits an
        // arbitrary recovery plan from.
        if (normalized.StartsWith(StagingFolder + "/", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith(RecordsFolder + "/", StringComparison.OrdinalIgnoreCase) ||
            !ArchivePathGuard.TryGetSafeDestination(root, normalized, out var destination))
            throw new ContentInstallException("CONTENT_UNSAFE_PATH", Loc.F("Файл контента указывает на недопустимый путь: {0}", relativePath));
        // The result is rebuilt through SafeChildPath from a path relative to root, so callers get
        // a path inside root.
        return InstanceRootGuard.SafeChildPath(root, Path.GetRelativePath(root, destination));
    }

    /// <summary>
    /// Target is relative to the tree and Source is the staged file. SafeDestination is called
    /// against the instance root only for its checks, and its return value is discarded.
    /// </summary>
    private static List<(string Target, string Source)> PlanCommit(string tree, string instanceRoot)
    {
        // The tree exists only if some artifact was extracted or copied into it.
        if (!Directory.Exists(tree)) throw new ContentInstallException("CONTENT_EMPTY", Loc.T("Контент не содержит файлов для установки."));
        var writes = Directory.EnumerateFiles(tree, "*", SearchOption.AllDirectories).Select(staged =>
        {
            var relative = Path.GetRelativePath(tree, staged);
            SafeDestination(instanceRoot, relative);
            return (Target: relative, Source: staged);
        }).ToList();
        if (writes.Count == 0) throw new ContentInstallException("CONTENT_EMPTY", Loc.T("Контент не содержит файлов для установки."));
        return writes;
    }

    /// <summary>
    /// Carries the result code that the outer handler returns unchanged with the message.
    /// </summary>
    private sealed class ContentInstallException(string code, string message) : Exception(message) { public string Code { get; } = code; }
    /// <summary>
    /// Saved as JSON under the records folder to list what this pack installed; ManagedFiles comes
    /// from the prepared build plan.
    /// </summary>
    private sealed record InstallRecord(string Type, string ContentKey, string Version, DateTimeOffset InstalledAtUtc,
        IReadOnlyList<string> Files, IReadOnlyDictionary<string, string>? ManagedFiles = null);
    /// <summary>
    /// Attributes bind the camelCase JSON fields of the ticket response; Decryption stays a raw
    /// JsonElement so any present value can be detected.
    /// </summary>
    private sealed record TicketResponse([property: System.Text.Json.Serialization.JsonPropertyName("downloadUrl")] string DownloadUrl, [property: System.Text.Json.Serialization.JsonPropertyName("artifactSha256")] string ArtifactSha256, [property: System.Text.Json.Serialization.JsonPropertyName("decryption")] JsonElement Decryption);

    /// <summary>The user's recovery steps, with where the untouched backup now lives.</summary>
    private static string RecoveryMessage(string transactionFolder) =>
        Loc.T("Установка прервалась, и прежние файлы сборки не удалось вернуть автоматически. ")
        + Loc.F("Резервная копия сохранена в «{0}» (папка backup, список в {1}). ", transactionFolder, "journal.json")
        + Loc.T("Закройте игру и программы, которые могут держать файлы сборки, и запустите установку снова — лаунчер повторит восстановление.");

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; null, any other length or any non-hex
    /// character fails.
    /// </summary>
    private static bool IsSha256(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Checks for reparse points before the recursive delete so it does not follow a link.
    /// IOException is swallowed so that a failed cleanup does not replace the install result.
    /// </summary>
    private static void TryDelete(string directory)
    {
        try { if (Directory.Exists(directory)) { InstanceRootGuard.EnsureNoReparsePoints(directory); Directory.Delete(directory, true); } }
        catch (IOException) { }
    }
}
