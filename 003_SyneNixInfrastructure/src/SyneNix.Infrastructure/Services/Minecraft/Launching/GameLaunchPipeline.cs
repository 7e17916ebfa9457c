/*
 * Prepares one game build for a server connection and starts it, returning a ServerConnectResult
 * for expected failures instead of throwing. PrepareAndStartAsync first checks the launch gate. It
 * then wraps the caller's progress so that each reported stage also moves a DownloadActivity entry
 * to a fixed overall share, runs PrepareCoreAsync, and marks that entry completed or failed. The
 * helpers cover several jobs: finding Java, with a download that falls back across providers;
 * checking the instance's mod jars with the server and moving the disallowed ones into a sibling
 * folder; reading the Java major version from an installed version JSON; and starting the process
 * while waiting for its first log line. CheckClientFilesAsync and DownloadJavaAsync dereference
 * joinAttestation, javaCatalog and javaInstaller with the ! operator, so those services must be
 * set before either path runs.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Downloads;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Java;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Models.Minecraft;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Models.Notifications;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Downloads;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Java;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Launcher;
using SyneNix.Core.Services.Minecraft;
using SyneNix.Core.Services.Mods;
using SyneNix.Core.Services.Notifications;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Updates;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Downloads;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>
/// Полный путь запуска одной сборки: подготовить игровую версию → установить загрузчик → загрузить
/// содержимое → проверка файлов на FT → Java → собрать аргументы → стартовать процесс. На любом шаге
/// возвращает <see cref="ServerConnectResult"/> — фронтенду только показать исход.
/// </summary>
public sealed partial class GameLaunchPipeline
{
    /// <summary>Папка, куда при запуске уходят моды, которых на сервере нет.</summary>
    public const string DisabledModsFolder = "mods-disabled";

    /// <summary>
    /// Upper bound that StartGameAsync waits for either the first log line or the process exit; if
    /// neither arrives within two minutes, the start is reported as GAME_START_TIMEOUT.
    /// </summary>
    private static readonly TimeSpan GameStartTimeout = TimeSpan.FromMinutes(2);
    private static readonly InstanceRuntimeSettings EmptyRuntime = new();

    private readonly AppPaths paths;
    private readonly ISettingsService settings;
    private readonly IFtMinecraftSessionService sessions;
    private readonly IMinecraftInstallService minecraftInstaller;
    private readonly IClientLoaderInstallService loaderInstaller;
    private readonly IContentInstallService contentInstaller;
    private readonly IJavaResolver javaResolver;
    private readonly IGameLaunchService gameLaunch;
    private readonly IInstanceManagerService instances;
    /// <summary>
    /// The fields from here down come from optional constructor parameters and may be null; code
    /// that calls them with ?. or checks for null skips their step, while the ! uses assume the
    /// caller set them.
    /// </summary>
    private readonly IJavaRuntimeCatalogService? javaCatalog;
    private readonly IJavaRuntimeInstallService? javaInstaller;
    private readonly INotificationService? notifications;
    private readonly IJoinAttestationClient? joinAttestation;
    private readonly IModDependencyResolverService? modResolver;
    private readonly IDownloadQueueService? downloads;
    private readonly ILaunchGate? launchGate;

    public GameLaunchPipeline(
        AppPaths paths,
        ISettingsService settings,
        IFtMinecraftSessionService sessions,
        IMinecraftInstallService minecraftInstaller,
        IClientLoaderInstallService loaderInstaller,
        IContentInstallService contentInstaller,
        IJavaResolver javaResolver,
        IGameLaunchService gameLaunch,
        IInstanceManagerService instances,
        IJavaRuntimeCatalogService? javaCatalog = null,
        IJavaRuntimeInstallService? javaInstaller = null,
        INotificationService? notifications = null,
        IJoinAttestationClient? joinAttestation = null,
        IModDependencyResolverService? modResolver = null,
        IDownloadQueueService? downloads = null,
        ILaunchGate? launchGate = null)
    {
        this.paths = paths;
        this.settings = settings;
        this.sessions = sessions;
        this.minecraftInstaller = minecraftInstaller;
        this.loaderInstaller = loaderInstaller;
        this.contentInstaller = contentInstaller;
        this.javaResolver = javaResolver;
        this.gameLaunch = gameLaunch;
        this.instances = instances;
        this.javaCatalog = javaCatalog;
        this.javaInstaller = javaInstaller;
        this.notifications = notifications;
        this.joinAttestation = joinAttestation;
        this.modResolver = modResolver;
        this.downloads = downloads;
        this.launchGate = launchGate;
    }

    /// <summary>Доля общего прогресса, с которой начинается шаг; -1 — шаг неизвестен.</summary>
    private static double StageShare(string stage)
    {
        // Each value is the overall fraction at which a stage starts, not its progress within the
        // stage. Every "minecraft" report therefore pins the download bar at 5% until a "java"
        // report moves it to 62%. Unknown stages return -1, which the caller turns into 0.
        return stage switch
        {
            "session" => 0.02,
            "minecraft" => 0.05,
            "java" => 0.62,
            "loader" => 0.72,
            "content" => 0.78,
            "mods" => 0.82,
            "client-check" => 0.90,
            "authlib" => 0.94,
            "launch" => 0.97,
            _ => -1d
        };
    }

    /// <summary>
    /// Полный путь: проверка лаунчера → установка инстанса → запуск. Каждый шаг видно и в окне запуска
    /// (по <paramref name="progress"/>), и в списке «Загрузки» — чтобы пользователь не гадал, что
    /// происходит, когда сборка ставится впервые. Причину провала возвращает сам
    /// <see cref="PrepareCoreAsync"/>; сюда попадают только неожиданные исключения.
    /// </summary>
    public async Task<ServerConnectResult> PrepareAndStartAsync(
        GameLaunchTarget target,
        IProgress<ServerConnectProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Сначала — лаунчер: если нужна новая версия, запуск не начинается. Отдельной строкой в списке
        // загрузок шаг не отображается.
        string? updateRefusal = launchGate?.LaunchRefusal;
        // The gate is checked before any download activity is created, so a refused launch leaves
        // no entry in the downloads list; when launchGate is null there is no check.
        if (updateRefusal is not null)
        {
            return ServerConnectResult.Fail("LAUNCHER_UPDATE_REQUIRED", updateRefusal);
        }

        // The activity key is built from the instance id, and the subtitle reads, for example,
        // "Minecraft 1.20.1 · fabric". The downloads queue may be null and is passed through as it
        // is.
        DownloadActivity activity = new(
            downloads,
            "build:" + target.InstanceId,
            Loc.F("Сборка «{0}»", target.Name),
            "Minecraft " + target.MinecraftVersion + " · " + target.Loader,
            target.InstanceDirectory);
        // Every step goes to the caller's progress first and then to the activity at its stage
        // share. A "loader" step sets the activity to 0.72 with the step's message. A step with an
        // unknown stage resets the activity to 0 rather than keeping the previous value.
        IProgress<ServerConnectProgress> forwarding = new CallbackProgress<ServerConnectProgress>(step =>
        {
            progress?.Report(step);

            double overall = StageShare(step.Stage);
            activity.Report(overall < 0 ? 0 : overall, step.Message, DownloadState.Running);
        });

        try
        {
            // PrepareCoreAsync receives the forwarding wrapper, not the raw progress, so every
            // stage it reports reaches both the launch window and the downloads list.
            ServerConnectResult result = await PrepareCoreAsync(target, forwarding, activity, cancellationToken);
            if (result.Success)
            {
                await activity.CompleteAsync();
            }
            else
            {
                // A failed result with no message still closes the activity, using a generic
                // localized text.
                await activity.FailAsync(result.Message ?? Loc.T("Сборка не запустилась."));
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation marks the activity as failed and is then rethrown, so the caller still
            // observes the OperationCanceledException.
            await activity.FailAsync(Loc.T("Отменено."));
            throw;
        }
        catch
        {
            // Any other exception also closes the activity before it is rethrown; without this,
            // the downloads entry would stay in the Running state.
            await activity.FailAsync(Loc.T("Не удалось подготовить сборку — причина показана в окне запуска."));
            throw;
        }
    }

    /// <summary>
    /// Получает игровую сессию и готовит Loki для подключения к серверу. Возвращает путь к Loki и адрес
    /// authlib-injector из сессии либо текст ошибки, не выбрасывая исключения.
    /// </summary>
    public async Task<(string? LokiPath, string? AuthlibInjectorUrl, string? Failure)> PrepareServerAuthAsync(
        CancellationToken cancellationToken)
    {
        // Each call requests a session under a fresh Guid. A failed or empty session becomes a
        // returned error text, not an exception.
        FtMinecraftSessionResult session = await sessions.IssueAsync(Guid.NewGuid(), cancellationToken);
        if (!session.Success || session.Session is null)
        {
            return (null, null, session.ErrorMessage ?? Loc.T("Не удалось получить игровую сессию CalbeTia."));
        }

        await settings.LoadAsync(cancellationToken);
        (string? lokiPath, string? lokiError) = await ResolveLokiAsync(cancellationToken);
        // A null path means ResolveLokiAsync caught a failure, and its message is passed back as
        // the third tuple item.
        if (lokiPath is null)
        {
            return (null, null, lokiError);
        }

        // On success the failure item is null and the injector URL comes from the issued session.
        return (lokiPath, session.Session.AuthlibInjectorUrl, null);
    }

    /// <summary>
    /// Находит Java для сервера: заданная в настройках либо подходящая из установленных; если такой нет и
    /// разрешено автоскачивание — скачивает нужную версию из каталога рантаймов.
    /// </summary>
    /// <param name="minecraftVersion">Версия сборки из каталога/API.</param>
    public async Task<string?> ResolveJavaForServerAsync(
        string minecraftVersion,
        IProgress<ServerConnectProgress>? progress,
        CancellationToken cancellationToken)
    {
        LauncherSettings current = await settings.LoadAsync(cancellationToken);
        // A synthetic target for the server: an empty id, the name "server", the "vanilla" loader,
        // the server directory and no content entries. ResolveJavaAsync reads only
        // MinecraftVersion and Loader from it, and DownloadJavaAsync uses only MinecraftVersion,
        // in its notification.
        var target = new GameLaunchTarget(Guid.Empty, "server", minecraftVersion, "vanilla", null, paths.ServerDirectory, Array.Empty<(string, string, string)>());

        // The Mojang requirement is read from the client game directory, not the server directory.
        // If that version has not been installed there, the value is null and only the resolver's
        // own rules apply.
        int? mojangMajor = ReadMojangJavaMajor(paths.GameDirectory, minecraftVersion);
        string? resolved = await ResolveJavaAsync(
            target, current.JavaPath, current.JavaSelectionPolicy, mojangMajor, cancellationToken);

        // A download happens only when nothing usable was found, auto-download is enabled and both
        // catalog and installer were supplied; otherwise the null result is returned as it is.
        if (resolved is null && current.AutoDownloadJava && javaCatalog is not null && javaInstaller is not null)
        {
            // The requirement is computed for "vanilla", and only its RequiredMajorVersion is
            // passed on.
            JavaRequirement requirement = javaResolver.GetRequirement(minecraftVersion, "vanilla", mojangMajor);
            resolved = await DownloadJavaAsync(
                requirement.RequiredMajorVersion,
                target,
                current,
                progress,
                cancellationToken);
        }

        return resolved;
    }

    /// <summary>
    /// Java из настроек, если такой файл есть, иначе лучшая из установленных по версии Minecraft,
    /// загрузчику и требованию Mojang.
    /// </summary>
    /// <param name="target">Выбранная сборка: версия Minecraft и загрузчик.</param>
    /// <param name="configuredJavaPath">Путь Java из настроек лаунчера.</param>
    /// <param name="policy">Политика подбора Java (например oldest/newest).</param>
    /// <param name="mojangJavaMajor">Требование Mojang из версии сборки; null — требования нет.</param>
    private async Task<string?> ResolveJavaAsync(
        GameLaunchTarget target,
        string? configuredJavaPath,
        string policy,
        int? mojangJavaMajor,
        CancellationToken cancellationToken)
    {
        // The configured path wins only if it is non-blank, is not the bare word "java" and names
        // an existing file. A setting of "java" always falls through to detection.
        if (!string.IsNullOrWhiteSpace(configuredJavaPath) &&
            !string.Equals(configuredJavaPath, "java", StringComparison.OrdinalIgnoreCase) &&
            File.Exists(configuredJavaPath))
        {
            return configuredJavaPath;
        }

        IReadOnlyList<JavaInstallation> installed = await javaResolver.FindInstalledJavaAsync(cancellationToken);
        // Only "newest" (in any case) selects the newest match; "oldest", an empty string or any
        // other value all mean false.
        bool newest = string.Equals(policy, "newest", StringComparison.OrdinalIgnoreCase);

        // ChooseBestJava returning null (no installation fits) yields a null path for the caller
        // to handle.
        return javaResolver.ChooseBestJava(
            target.MinecraftVersion,
            target.Loader,
            installed,
            newest,
            mojangJavaMajor)?.Path;
    }

    /// <summary>
    /// Сверяет моды папки сборки с тем, что разрешает сервер: лишние моды переносит в
    /// <see cref="DisabledModsFolder"/> и проверяет заново. Возвращает null, если проверка пройдена.
    /// </summary>
    private async Task<ServerConnectResult?> CheckClientFilesAsync(GameLaunchTarget target, CancellationToken cancellationToken)
    {
        // The jar list is hashed first because the server judges the exact file contents.
        // target.FtServerKey must be non-null here, as must joinAttestation.
        IReadOnlyList<ClientModFile> mods = await ListModsAsync(target.InstanceDirectory, cancellationToken);
        JoinAttestationVerdict? verdict = await joinAttestation!.AttestAsync(
            target.FtServerKey!,
            mods,
            cancellationToken);
        // A null verdict means the check itself could not run, which is reported separately from a
        // rejection.
        if (verdict is null)
        {
            return ServerConnectResult.Fail(
                "CLIENT_CHECK_UNAVAILABLE",
                Loc.T("Не удалось проверить файлы сборки на FT. Проверьте подключение и попробуйте снова."));
        }

        // Files are moved aside only when the rejection names unexpected files; a rejection caused
        // solely by missing content goes straight to the failure below.
        if (!verdict.Allowed && verdict.UnexpectedFiles.Count > 0)
        {
            // The returned list can be shorter than UnexpectedFiles, because names with no
            // matching jar under mods are skipped.
            IReadOnlyList<string> moved = QuarantineMods(target.InstanceDirectory, verdict.UnexpectedFiles);
            if (notifications is not null && moved.Count > 0)
            {
                // The notification lists at most five names: seven moved jars show five names
                // followed by "…".
                await notifications.PublishAsync(new LauncherNotification(
                    Guid.NewGuid(),
                    LauncherNotificationKind.Warning,
                    Loc.F("{0}: лишние моды отключены", target.Name),
                    Loc.F(
                        "Сервер не разрешает эти моды: {0}{1}. Они перенесены в папку «{2}» сборки.",
                        string.Join(", ", moved.Take(5)),
                        moved.Count > 5 ? "…" : string.Empty,
                        DisabledModsFolder),
                    DateTimeOffset.UtcNow), cancellationToken);
            }

            // The check runs once more with a freshly hashed list, since the moved jars are no
            // longer under mods. There is no further loop, so a second rejection is final.
            verdict = await joinAttestation.AttestAsync(
                target.FtServerKey!,
                await ListModsAsync(target.InstanceDirectory, cancellationToken),
                cancellationToken);
            if (verdict is null)
            {
                return ServerConnectResult.Fail(
                    "CLIENT_CHECK_UNAVAILABLE",
                    Loc.T("Не удалось проверить файлы сборки на FT. Проверьте подключение и попробуйте снова."));
            }
        }

        // A null return is the pass signal for the caller; any non-null result is a failure to
        // show.
        if (verdict.Allowed)
        {
            return null;
        }

        // If content is missing, only the missing items are listed, even when unexpected files
        // remain too.
        return ServerConnectResult.Fail(
            "CLIENT_CHECK_FAILED",
            verdict.MissingContent.Count > 0
                ? Loc.F(
                    "В сборке не хватает файлов сервера ({0}). Попробуйте подключиться ещё раз — лаунчер переустановит их.",
                    string.Join(", ", verdict.MissingContent))
                : Loc.F(
                    "Сервер не разрешает файлы: {0}.",
                    string.Join(", ", verdict.UnexpectedFiles)));
    }

    /// <summary>
    /// Моды папки сборки с контрольными суммами — то, что присылается в проверку на сервере.
    /// </summary>
    /// <param name="instanceDirectory">Папка экземпляра запуска (mods внутри него).</param>
    public static async Task<IReadOnlyList<ClientModFile>> ListModsAsync(
        string instanceDirectory,
        CancellationToken cancellationToken)
    {
        string modsDirectory = Path.Combine(instanceDirectory, "mods");
        // The reparse-point guard runs before the existence check, so a linked mods folder is
        // handled by the guard rather than being read.
        InstanceRootGuard.EnsureNoReparsePoints(modsDirectory);
        if (!Directory.Exists(modsDirectory))
        {
            return [];
        }

        var result = new List<ClientModFile>();
        // Jars in subfolders of mods are included; reparse-point entries are skipped during
        // enumeration, and each file is checked again below.
        foreach (string file in Directory.EnumerateFiles(modsDirectory, "*.jar", new EnumerationOptions
                 {
                     RecurseSubdirectories = true,
                     AttributesToSkip = FileAttributes.ReparsePoint
                 }))
        {
            InstanceRootGuard.EnsureNoReparsePoints(file);
            await using FileStream stream = File.OpenRead(file);
            byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
            // The name is relative to the instance folder with forward slashes:
            // "<instance>\mods\sub\a.jar" becomes "mods/sub/a.jar". The hash is the lowercase
            // 64-character hex SHA-256 of the file's bytes.
            result.Add(new ClientModFile(
                Path.GetRelativePath(instanceDirectory, file).Replace(Path.DirectorySeparatorChar, '/'),
                Convert.ToHexStringLower(hash)));
        }

        // A missing mods folder gives an empty list, which the server then judges like any other
        // list.
        return result;
    }

    /// <summary>
    /// Переносит указанные моды (имена файлов из mods) в <see cref="DisabledModsFolder"/> сборки.
    /// Возвращает перенесённые имена.
    /// </summary>
    public static IReadOnlyList<string> QuarantineMods(string instanceDirectory, IReadOnlyList<string> fileNames)
    {
        string modsDirectory = Path.Combine(instanceDirectory, "mods");
        string disabledDirectory = Path.Combine(instanceDirectory, DisabledModsFolder);
        InstanceRootGuard.EnsureNoReparsePoints(modsDirectory);
        InstanceRootGuard.EnsureNoReparsePoints(disabledDirectory);

        var moved = new List<string>();
        // Names are reduced to their file names, so "mods/sub/a.jar" and "A.JAR" collapse to one
        // entry; blank names are dropped.
        foreach (string name in fileNames.Select(Path.GetFileName).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Only the first file with that name found anywhere under mods is moved; same-named
            // jars in other subfolders stay where they are.
            string? source = Directory.Exists(modsDirectory)
                ? Directory.EnumerateFiles(modsDirectory, name, new EnumerationOptions
                  {
                      RecurseSubdirectories = true,
                      AttributesToSkip = FileAttributes.ReparsePoint
                  }).FirstOrDefault()
                : null;
            // Names with no matching file are skipped silently and are left out of the returned
            // list.
            if (source is null)
            {
                continue;
            }

            InstanceRootGuard.EnsureNoReparsePoints(source);
            // The disabled folder is created only when there is something to move.
            Directory.CreateDirectory(disabledDirectory);
            string target = Path.Combine(disabledDirectory, name);
            // Collisions get a numbered suffix: if "a.jar" already exists, the target becomes "a
            // (2).jar", then "a (3).jar", and so on.
            int suffix = 2;
            while (File.Exists(target))
            {
                target = Path.Combine(disabledDirectory, $"{Path.GetFileNameWithoutExtension(name)} ({suffix}){Path.GetExtension(name)}");
                suffix++;
            }

            InstanceRootGuard.EnsureNoReparsePoints(target);
            File.Move(source, target);
            // The result holds the requested name, not the possibly renamed target, which is what
            // the caller shows in the notification.
            moved.Add(name);
        }

        return moved;
    }

    /// <summary>
    /// Требование к Java из JSON установленного клиента: обязательное <c>javaVersion.majorVersion</c>.
    /// <c>null</c> — файла нет или поля нет (старые версии).
    /// </summary>
    /// <param name="gameDirectory">Каталог установленного Minecraft.</param>
    /// <param name="versionId">Идентификатор версии из каталога Minecraft.</param>
    public static int? ReadMojangJavaMajor(string gameDirectory, string versionId)
    {
        // For the version "1.20.1" this reads versions/1.20.1/1.20.1.json under the game
        // directory.
        string path = Path.Combine(gameDirectory, "versions", versionId, versionId + ".json");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            // Only a positive integer counts. {"javaVersion":{"majorVersion":17}} gives 17, while
            // 0, a negative number or a string gives null.
            if (document.RootElement.TryGetProperty("javaVersion", out JsonElement javaVersion) &&
                javaVersion.TryGetProperty("majorVersion", out JsonElement major) &&
                major.TryGetInt32(out int value) &&
                value > 0)
            {
                return value;
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Скачивает Java требуемой линии: провайдер пользователя (по умолчанию Azul Zulu), а при неудаче —
    /// остальные провайдеры. Пробуем выбранный тип пакета, для JRE — затем JDK. Установка публикует
    /// уведомление. При неудаче у всех провайдеров — null.
    /// </summary>
    private async Task<string?> DownloadJavaAsync(
        int major,
        GameLaunchTarget target,
        LauncherSettings current,
        IProgress<ServerConnectProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Запасные провайдеры не перекрывают выбор пользователя: он выше в порядке.
        JavaRuntimeProvider preferred = Enum.TryParse(
                                            current.PreferredJavaProvider,
                                            ignoreCase: true,
                                            out JavaRuntimeProvider parsed) &&
                                        parsed != JavaRuntimeProvider.Custom
            ? parsed
            : JavaRuntimeProvider.AzulZulu;

        // An empty or unrecognised package type setting falls back to JRE.
        JavaRuntimePackageType packageType = Enum.TryParse(
                                                 current.PreferredJavaPackageType,
                                                 ignoreCase: true,
                                                 out JavaRuntimePackageType parsedPackageType)
            ? parsedPackageType
            : JavaRuntimePackageType.Jre;

        (string os, string architecture) = CurrentPlatform();
        // A custom install folder from settings takes priority over the launcher-managed Java
        // folder.
        string installRoot = string.IsNullOrWhiteSpace(current.JavaInstallDirectory)
            ? paths.ManagedJavaDirectory
            : current.JavaInstallDirectory!;

        // An unparsable or Custom provider setting becomes AzulZulu. Distinct keeps the user's
        // choice first and drops its later duplicate: Mojang gives Mojang, Temurin, Zulu, and the
        // default gives Zulu, Temurin, Mojang.
        IEnumerable<JavaRuntimeProvider> providerOrder = new[]
        {
            preferred,
            JavaRuntimeProvider.AdoptiumTemurin,
            JavaRuntimeProvider.AzulZulu,
            JavaRuntimeProvider.Mojang
        }.Distinct();

        foreach (JavaRuntimeProvider provider in providerOrder)
        {
            try
            {
                Report(progress, "java", Loc.F("Ищем Java {0} ({1})…", major, provider));
                JavaRuntimeArtifact? artifact = await javaCatalog!.ResolveLatestAsync(
                    new JavaRuntimeQuery(provider, major, packageType, os, architecture),
                    cancellationToken);
                // When no JRE is found, a JDK of the same major is tried, but not for Temurin. A
                // JDK preference never retries.
                artifact ??= packageType == JavaRuntimePackageType.Jre && provider != JavaRuntimeProvider.AdoptiumTemurin
                    ? await javaCatalog.ResolveLatestAsync(
                        new JavaRuntimeQuery(provider, major, JavaRuntimePackageType.Jdk, os, architecture),
                        cancellationToken)
                    : null;
                // The catalog's answer must match the requested major exactly; a query for 17 that
                // returns 21 moves on to the next provider.
                if (artifact is null || artifact.MajorVersion != major)
                {
                    continue;
                }

                var install = new CallbackProgress<JavaRuntimeInstallProgress>(step =>
                {
                    // Percent is CompletedBytes*100/TotalBytes, so 50 of 200 shows 25%. A missing
                    // or zero total shows the message without a percent.
                    Report(progress, "java", step.TotalBytes is > 0 ? Loc.F("Скачиваем Java {0}… {1}%", major, step.CompletedBytes * 100 / step.TotalBytes.Value) : Loc.F("Скачиваем Java {0}…", major));
                });
                ManagedJavaRuntime runtime = await javaInstaller!.InstallAsync(
                    new JavaRuntimeInstallRequest(artifact, installRoot), install, cancellationToken);

                if (notifications is not null)
                {
                    await notifications.PublishAsync(new LauncherNotification(
                        Guid.NewGuid(),
                        LauncherNotificationKind.Info,
                        Loc.F("Установлена Java {0}", major),
                        Loc.F("{0} {1} — нужна для Minecraft {2}.", artifact.SourceName, artifact.Version, target.MinecraftVersion),
                        DateTimeOffset.UtcNow,
                        false,
                        "java:" + artifact.RuntimeId), cancellationToken);
                }

                // The notification, published only when the service exists, is keyed "java:" plus
                // the runtime id, and the executable path from the installed runtime is returned.
                return runtime.JavaExecutablePath;
            }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or InvalidDataException or InvalidOperationException or JsonException or NotSupportedException or TimeoutException)
            {
                // Запасной провайдер продолжит поиск Java.
            }
        }

        // Null here means every provider either had no matching artifact or failed with one of the
        // caught exceptions.
        return null;
    }

    private static (string Os, string Architecture) CurrentPlatform()
    {
        // Any platform that is neither Windows nor macOS is queried as "linux".
        string os = OperatingSystem.IsWindows()
            ? "windows"
            : OperatingSystem.IsMacOS()
                ? "macos"
                : "linux";
        // Any architecture other than Arm64, x86 included, is queried as "x64".
        string architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64
            ? "arm64"
            : "x64";
        return (os, architecture);
    }

    /// <summary>
    /// Путь к Loki: агент ставится в папку лаунчера (<see cref="LokiAgent"/>). При ошибке — текст причины.
    /// </summary>
    private async Task<(string? Path, string? Message)> ResolveLokiAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The agent is placed under the launcher root. Only the three caught exception types
            // become a returned message; others propagate.
            string path = await LokiAgent.EnsureInstalledAsync(paths.Root, cancellationToken);
            return (path, null);
        }
        catch (Exception exception) when (exception
            is IOException
            or UnauthorizedAccessException
            or InvalidOperationException)
        {
            return (null, "Не удалось подготовить Loki: " + exception.Message);
        }
    }

    /// <summary>
    /// Запускает процесс и ждёт первой строки игрового лога. Если процесс завершился раньше — возвращает
    /// его код; если за отведённое время строк нет — ошибку таймаута.
    /// </summary>
    private async Task<ServerConnectResult> StartGameAsync(
        LaunchOptions options,
        CancellationToken cancellationToken)
    {
        // Asynchronous continuations keep the awaiting code from running inline on the thread that
        // delivers log lines.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var feed = new GameLogFeed();
        var reader = new Log4jEventReader();
        // The callback runs on whatever thread reports the line, so the lock serializes the reader
        // and the feed. Each raw line can produce zero or more event texts, and each one keeps the
        // other fields of the original line. started is set even when the reader produced nothing,
        // and later calls do nothing.
        IProgress<LaunchLogLine> logLines = new CallbackProgress<LaunchLogLine>(line =>
        {
            lock (reader)
            {
                foreach (string text in reader.Push(line.Text))
                {
                    feed.Add(line with { Text = text });
                }
            }

            started.TrySetResult();
        });

        // The process is launched with CancellationToken.None, so cancelling the caller does not
        // stop the game; the token only ends the waiting delay.
        Task<GameProcessResult> exit = gameLaunch.LaunchAsync(options, logLines, CancellationToken.None);
        // Cancelling the token completes the delay task as cancelled. WhenAny then returns it
        // without throwing, so a cancelled wait ends in the timeout result.
        Task completed = await Task.WhenAny(started.Task, exit, Task.Delay(GameStartTimeout, cancellationToken));
        // Exiting counts as a failure only if it happens before the first log line; a later exit
        // is reported through GameExit instead.
        if (completed == exit)
        {
            GameProcessResult result = await exit;
            return ServerConnectResult.Fail(
                "GAME_EXITED",
                Loc.F("Minecraft завершился сразу после запуска (код {0}).", result.ExitCode));
        }

        if (completed == started.Task)
        {
            // The success result carries the still-running exit task and the log feed, so the
            // caller can keep watching output and learn the exit code.
            return new ServerConnectResult(true, string.Empty, string.Empty, GameExit: exit, Log: feed);
        }

        return ServerConnectResult.Fail(
            "GAME_START_TIMEOUT",
            Loc.T("Minecraft не запустился вовремя."));
    }

    /// <summary>
    /// IsDefined rejects numeric strings such as "42", which Enum.TryParse accepts even when no
    /// member has that value.
    /// </summary>
    private static bool TryParseLoader(string value, out MinecraftLoaderKind loader)
        => Enum.TryParse(value, ignoreCase: true, out loader) && Enum.IsDefined(loader);

    /// <summary>
    /// Собирает <see cref="LaunchOptions"/> из профиля сборки и общих настроек.
    /// Незаполненные настройки сборки берут общие значения из настроек лаунчера.
    /// </summary>
    public static LaunchOptions BuildOptions(
        GameInstance instance,
        string java,
        LauncherSettings global,
        InstanceRuntimeSettings runtime,
        string? serverAddress)
    {
        // An instance value wins over the global one; runtime is read with ?., so a null runtime
        // falls back entirely to global settings, and a MaxMemoryMb of null with a global 4096
        // gives 4096. Blank instance strings count as unset. The global JVM arguments are taken as
        // they are, while blank global commands become null. The auth and Drasl fields are left
        // empty here.
        return new LaunchOptions(
            Instance: instance,
            JavaPath: java,
            MinMemoryMb: runtime?.MinMemoryMb ?? global.MinMemoryMb,
            MaxMemoryMb: runtime?.MaxMemoryMb ?? global.MaxMemoryMb,
            WindowWidth: runtime?.WindowWidth ?? global.GameWindowWidth,
            WindowHeight: runtime?.WindowHeight ?? global.GameWindowHeight,
            Fullscreen: runtime?.Fullscreen ?? global.Fullscreen,
            CustomJvmArguments: Optional(runtime?.ExtraJvmArguments) ?? global.CustomJvmArguments,
            PreLaunchCommand: Optional(runtime?.PreLaunchCommand) ?? Optional(global.PreLaunchCommand),
            WrapperCommand: Optional(runtime?.WrapperCommand) ?? Optional(global.WrapperCommand),
            PostExitCommand: Optional(runtime?.PostExitCommand) ?? Optional(global.PostExitCommand),
            AddDraslArguments: runtime?.AddDraslArguments ?? global.AddDraslJvmArguments,
            DraslBaseUrl: string.Empty,
            DraslAuthlibInjectorPath: string.Empty,
            AccessToken: string.Empty,
            PlayerName: string.Empty,
            PlayerUuid: null,
            ServerAddress: serverAddress);
    }

    /// <summary>
    /// Whitespace-only text is treated the same as no value, so it never overrides a fallback.
    /// </summary>
    private static string? Optional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    private static void Report(IProgress<ServerConnectProgress>? progress, string stage, string message)
        => progress?.Report(new ServerConnectProgress(stage, message));

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls the callback synchronously on the reporting thread
    /// without capturing a synchronization context, which is why StartGameAsync locks inside its
    /// callback.
    /// </summary>
    private sealed class CallbackProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
