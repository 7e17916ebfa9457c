/*
 * Packs and installs shared builds that are described only by SHA-512 hashes, sizes and relative
 * paths. PackAsync hashes each matching file in the mods and shaderpacks folders, asks Modrinth
 * once about all hashes, and splits the files into those with a matching download and the names of
 * those without. InstallAsync validates the received list, creates a new instance, looks the
 * hashes up again, downloads every file through a temporary name checked against the sender's size
 * and hash, records the downloaded paths in the mods ledger, and deletes the new instance if any
 * step fails.
 */
using System.Security.Cryptography;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Models.Social;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Social;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Services.Http;
using SyneNix.Infrastructure.Services.Minecraft.Mods;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaFriends;

/// <summary>
/// A shared build travels as a list of files, never as files: each mod (<c>mods/*.jar</c>) and shader pack
/// (<c>shaderpacks/*.zip</c>) of the sender's build that Modrinth knows by its SHA-512, with its size. The receiver
/// gets a new build of the same game version and loader, asks Modrinth for each file by that hash, and keeps a
/// download only when its size and hash match the sender's; any other source is refused.
/// </summary>
public sealed class SharedBuildPackager : ISharedBuildPackager
{
    /// <summary>
    /// Source tag written on every packed file and the only source Validate accepts, compared
    /// case-insensitively.
    /// </summary>
    private const string Modrinth = "modrinth";
    /// <summary>
    /// Passed to StallAwareCopy for each download.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The only folder and extension pairs that are packed or accepted; Validate requires a path to
    /// be exactly one of these folders, a slash and a file name with the matching extension.
    /// </summary>
    private static readonly (string Folder, string Extension)[] Folders = [("mods", ".jar"), ("shaderpacks", ".zip")];

    private readonly HttpClient httpClient;
    private readonly ISettingsService settingsService;
    private readonly IInstanceManagerService instances;

    public SharedBuildPackager(HttpClient httpClient, ISettingsService settingsService, IInstanceManagerService instances)
    {
        this.httpClient = httpClient;
        this.settingsService = settingsService;
        this.instances = instances;
    }

    public async Task<SharedBuildPack> PackAsync(GameInstanceProfile instance, CancellationToken cancellationToken)
    {
        // Filled in folder order (mods before shaderpacks) and by name within each folder, so the
        // same folders pack to the same order.
        List<SharedBuildFile> local = [];
        foreach ((string folder, string extension) in Folders)
        {
            DirectoryInfo directory = new(Path.Combine(instance.Instance.Directory, folder));
            // A missing folder is skipped, and so is a folder that is itself a reparse point such
            // as a symbolic link or junction, so packing does not follow it.
            if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                continue;
            }

            // Hidden files and reparse-point files are skipped and inaccessible entries ignored;
            // the extension match ignores case, so MOD.JAR is packed too.
            EnumerationOptions options = new()
            {
                MatchCasing = MatchCasing.CaseInsensitive,
                AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Hidden,
                IgnoreInaccessible = true
            };
            foreach (FileInfo file in directory.GetFiles("*" + extension, options).OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The path is built with a forward slash, the form Validate splits on at the
                // receiving end; the hash is lowercase hex.
                local.Add(new(folder + "/" + file.Name, await HashAsync(file.FullName, cancellationToken), file.Length, Modrinth));
            }
        }

        // A single request for the whole list; a file counts as known only when the answer for its
        // hash holds a file entry with the same SHA-512.
        Dictionary<string, ModrinthVersion> known = await LookUpAsync(local, cancellationToken);
        // The first list holds only files Modrinth can supply; unknown files go into the second
        // list as bare file names, without their folder.
        return new SharedBuildPack(
            [.. local.Where(file => UrlOf(known, file) is not null)],
            [.. local.Where(file => UrlOf(known, file) is null).Select(file => Path.GetFileName(file.Path))]);
    }

    public async Task<GameInstanceProfile> InstallAsync(SharedBuildInfo build, string instanceName, IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(Loc.T("Проверяется список файлов сборки…"));
        // Validation runs before the instance is created, so a rejected list leaves nothing on
        // disk.
        Validate(build.Files);

        progress?.Report(Loc.F("Создаётся сборка «{0}»…", instanceName));
        // A blank loader becomes vanilla; the new instance starts with default runtime settings
        // and an empty list as the last argument.
        GameInstanceProfile profile = await instances.CreateAsync(new CreateInstanceRequest(
            instanceName,
            build.MinecraftVersion,
            string.IsNullOrWhiteSpace(build.Loader) ? "vanilla" : build.Loader,
            null,
            new InstanceRuntimeSettings(),
            []), cancellationToken);
        // Everything after creation sits inside this try, so any failure, cancellation included,
        // removes the half-built instance.
        try
        {
            if (!string.IsNullOrWhiteSpace(build.LoaderVersion))
            {
                // Metadata is replaced by a dictionary holding only loaderVersion and saved at
                // once, before any download.
                profile = profile with { Metadata = new Dictionary<string, string> { ["loaderVersion"] = build.LoaderVersion } };
                await instances.SaveAsync(profile, cancellationToken);
            }

            progress?.Report(Loc.T("Файлы ищутся в каталоге Modrinth…"));
            // The hashes are looked up again on the receiving side, and each download URL comes
            // from this answer.
            Dictionary<string, ModrinthVersion> known = await LookUpAsync(build.Files, cancellationToken);
            List<string> installed = [];
            foreach (SharedBuildFile file in build.Files)
            {
                // The counter is installed.Count + 1, so the third of five files reports 3 of 5
                // while two paths are already recorded.
                progress?.Report(Loc.F("Скачивается файл {0} из {1}: {2}", installed.Count + 1, build.Files.Count, Path.GetFileName(file.Path)));
                // One file that Modrinth cannot supply aborts the whole install, and the catch
                // below then deletes the instance.
                string url = UrlOf(known, file)
                             ?? throw new SocialException("shared_file_not_found", Loc.F("Файла «{0}» нет на Modrinth — сборку не установить.", file.Path));
                installed.Add(await DownloadAsync(profile.Instance.Directory, file, url, cancellationToken));
            }

            // Reached only when every file has passed its size and hash check; the ledger receives
            // the full target paths and the install time.
            InstalledModsLedger.Reconcile(profile.Instance.Directory, installed, DateTimeOffset.UtcNow);
            progress?.Report(Loc.T("Сборка установлена."));
            return profile;
        }
        catch
        {
            // Недоделанная сборка не остаётся в списке.
            try
            {
                // CancellationToken.None lets the cleanup run even when the failure was a
                // cancellation.
                await instances.DeleteAsync(profile.Instance.Id, deleteFiles: true, CancellationToken.None);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
            }

            // The first exception is rethrown; a cleanup failure of the three listed kinds is
            // swallowed so it does not replace it.
            throw;
        }
    }

    /// <summary>Only Modrinth files under mods/ and shaderpacks/ with a SHA-512, each path once.</summary>
    private static void Validate(IReadOnlyList<SharedBuildFile> files)
    {
        // Case-insensitive, so mods/A.jar and mods/a.jar count as one path and the second is
        // rejected.
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (SharedBuildFile file in files)
        {
            // Source is checked first, so this message can name the source that was refused.
            if (!string.Equals(file.Source, Modrinth, StringComparison.OrdinalIgnoreCase))
            {
                throw new SocialException("invalid_content",
                    Loc.F("Файл «{0}» указан из источника «{1}»: лаунчер берёт файлы сборки только из каталогов, сборку не установить.", file.Path, file.Source));
            }

            // A null path gives no parts and fails the length check.
            string[] parts = file.Path?.Split('/') ?? [];
            // For example mods/a/b.jar fails on three parts, shaderpacks/x.jar on its extension,
            // and a hash of 127 characters or with a non-hex character fails too. paths.Add comes
            // last, so only otherwise valid paths are recorded and a repeated path makes it false.
            bool valid = parts.Length == 2
                         && Folders.Any(folder => folder.Folder == parts[0] && parts[1].EndsWith(folder.Extension, StringComparison.OrdinalIgnoreCase))
                         && InstanceRootGuard.IsSafeFolderName(parts[1])
                         && file.Size >= 0
                         && file.Sha512 is { Length: 128 } hash && hash.All(char.IsAsciiHexDigit)
                         && paths.Add(file.Path!);
            if (!valid)
            {
                throw new SocialException("invalid_content", Loc.F("Недопустимый файл в сборке: «{0}».", file.Path));
            }
        }
    }

    /// <summary>The Modrinth versions holding these files, by SHA-512 (one request for the whole list).</summary>
    private async Task<Dictionary<string, ModrinthVersion>> LookUpAsync(IReadOnlyList<SharedBuildFile> files, CancellationToken cancellationToken)
    {
        // An empty list returns an empty map without loading settings or calling Modrinth.
        if (files.Count == 0)
        {
            return [];
        }

        LauncherSettings settings = await settingsService.LoadAsync(cancellationToken);
        // Hashes are lowercased and deduplicated, so two copies of one file add a single hash to
        // the request.
        Dictionary<string, ModrinthVersion> found = await ModrinthCatalogApi.SendAsync<Dictionary<string, ModrinthVersion>>(
            httpClient,
            settings,
            HttpMethod.Post,
            "version_files",
            new { Hashes = files.Select(file => file.Sha512.ToLowerInvariant()).Distinct().ToArray(), Algorithm = "sha512" },
            cancellationToken);
        // Rewrapped with a case-insensitive comparer, so a sender hash in uppercase hex still
        // finds its entry.
        return new(found, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A version found by hash may list several files; only the one whose own SHA-512 equals the
    /// sender's is taken, so another file of that version is not downloaded in its place. A null at
    /// any step means not found.
    /// </summary>
    private static string? UrlOf(Dictionary<string, ModrinthVersion> known, SharedBuildFile file)
        => known.GetValueOrDefault(file.Sha512)?.Files?
            .FirstOrDefault(candidate => string.Equals(candidate.Hashes?.Sha512, file.Sha512, StringComparison.OrdinalIgnoreCase))?.Url;

    // Файл пишется рядом под временным именем и занимает своё место, только если размер и хеш совпали.
    private async Task<string> DownloadAsync(string instanceDirectory, SharedBuildFile file, string url, CancellationToken cancellationToken)
    {
        // Only absolute http or https links are fetched; anything else is reported as not found.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("https" or "http"))
        {
            throw new SocialException("shared_file_not_found", Loc.F("У файла «{0}» на Modrinth неверная ссылка.", file.Path));
        }

        // The target path comes from InstanceRootGuard under the instance directory, and its
        // folder is created and then checked for reparse points before anything is written.
        string path = InstanceRootGuard.SafeChildPath(instanceDirectory, file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        InstanceRootGuard.EnsureNoReparsePoints(Path.GetDirectoryName(path)!);
        // One exception instance, thrown by both the size callback during the copy and the final
        // check.
        SocialException mismatch = new("shared_file_mismatch",
            Loc.F("Файл «{0}» с Modrinth не совпал с файлом отправителя (размер или хеш) — сборка не установлена.", file.Path));
        // A random suffix for each attempt; CreateNew below fails rather than writing into a file
        // that already exists.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering it in memory
            // first.
            using (HttpResponseMessage response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // The callback gets the copied byte count, and the copy aborts as soon as it
                // exceeds the declared size, so an oversized body is not written out in full.
                await StallAwareCopy.CopyAsync(input, output, cancellationToken, StallTimeout, copied =>
                {
                    if (copied > file.Size)
                    {
                        throw mismatch;
                    }
                });
            }

            // Size is compared first; a shorter file or any other hash throws the same mismatch.
            if (new FileInfo(temporary).Length != file.Size
                || !string.Equals(await HashAsync(temporary, cancellationToken), file.Sha512, StringComparison.OrdinalIgnoreCase))
            {
                throw mismatch;
            }

            // Overwrite replaces a file of the same name already in the instance.
            File.Move(temporary, path, overwrite: true);
            return path;
        }
        finally
        {
            // Also runs after a successful move, when the temporary file is already gone;
            // File.Delete does nothing for a missing file.
            File.Delete(temporary);
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = File.OpenRead(path);
        // Lowercase hex of 128 characters, the form Validate and the comparisons here work with.
        return Convert.ToHexStringLower(await SHA512.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>
    /// Only the fields read here are taken from the Modrinth version object; the rest of its JSON
    /// is ignored.
    /// </summary>
    private sealed record ModrinthVersion(List<ModrinthFile>? Files);

    private sealed record ModrinthFile(ModrinthHashes? Hashes, string? Url);

    private sealed record ModrinthHashes(string? Sha512);
}
