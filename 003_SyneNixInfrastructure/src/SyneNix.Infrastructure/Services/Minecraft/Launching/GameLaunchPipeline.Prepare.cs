/*
 * Prepares and starts the game for a server target in one pass. It checks the instance, gets a
 * game session, installs the game, finds or downloads Java, installs the loader, server content
 * and mods, checks the client files, gets the auth agent, and then starts the process. Settings
 * loaded once at the start supply the mirror, Java and loader options for every step. A failed
 * check returns a ServerConnectResult with a code and a message, and the later steps are skipped.
 * Safe mode changes the options and instance files just before the start, and their restore is
 * scheduled with the game's exit.
 */
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Downloads;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Models.Minecraft;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Launcher;
using SyneNix.Core.Services.Launching;
using SyneNix.Infrastructure.Launching;
using SyneNix.Infrastructure.Services.Downloads;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

public sealed partial class GameLaunchPipeline
{
    /// <summary>
    /// Шаги запуска по порядку: игровая сессия → Minecraft → Java → загрузчик → содержимое сервера → моды →
    /// проверка файлов на FT → агент авторизации → запуск. Первый провалившийся шаг возвращает свой код и
    /// причину; исключения здесь — только неожиданные.
    /// </summary>
    private async Task<ServerConnectResult> PrepareCoreAsync(
        GameLaunchTarget target,
        IProgress<ServerConnectProgress> progress,
        DownloadActivity activity,
        CancellationToken cancellationToken)
    {
        // Settings are read once and shared by every later step, so a change made while this runs
        // is not seen until the next launch.
        LauncherSettings current = await settings.LoadAsync(cancellationToken);
        // The profile is found by id among all profiles, and a missing one ends the launch before
        // anything is downloaded.
        GameInstanceProfile? profile = (await instances.GetProfilesAsync(cancellationToken))
            .FirstOrDefault(item => item.Instance.Id == target.InstanceId);
        if (profile is null)
        {
            return ServerConnectResult.Fail("INSTANCE_NOT_FOUND", Loc.T("Экземпляр не найден."));
        }

        InstanceRootStatus status = await instances.GetRootStatusAsync(target.InstanceId, cancellationToken);
        // A root folder that refuses changes stops the launch here. Its own description is used,
        // with a generic message when Describe returns null.
        if (!status.AllowsChanges())
        {
            return ServerConnectResult.Fail("INSTANCE_FOLDER_REFUSED", status.Describe() ?? Loc.T("Папка сборки недоступна."));
        }

        // If an earlier safe-mode launch left files set aside, the launch is refused with the
        // returned message, so a new launch does not start over a half-changed instance.
        if (GameSafeMode.RestorePending(target.InstanceDirectory) is { } pending)
        {
            return ServerConnectResult.Fail("SAFE_MODE_PENDING", pending);
        }

        Report(progress, "session", Loc.T("Получаем игровую сессию CalbeTia…"));
        // A new Guid is passed on each call, so every launch asks for a new session. A false
        // Success and a null Session both count as failure, with a fallback code and text.
        FtMinecraftSessionResult session = await sessions.IssueAsync(Guid.NewGuid(), cancellationToken);
        if (!session.Success || session.Session is null)
        {
            return ServerConnectResult.Fail(
                session.ErrorCode ?? "SESSION_FAILED",
                session.ErrorMessage ?? Loc.T("Не удалось получить игровую сессию CalbeTia."));
        }

        Report(progress, "minecraft", Loc.F("Устанавливаем Minecraft {0}…", target.MinecraftVersion));
        // The resource mirror is used only when community mirrors are allowed in settings.
        // Otherwise null is passed.
        string? mirror = current.AllowCommunityMirrors ? current.ResourceMirrorBaseUrl : null;
        // Installer progress is mapped into the span between the minecraft and java stage shares.
        // For example, with shares of 0.1 and 0.3 and a Percent of 0.5, activity gets 0.1 + 0.2 ×
        // 0.5 = 0.2. Percent is clamped to 0..1 first, so the value stays inside that span.
        await minecraftInstaller.InstallAsync(
            new MinecraftInstallRequest(target.MinecraftVersion, paths.GameDirectory, mirror!, current.LegacyFmlLibraryBaseUrl),
            new CallbackProgress<MinecraftInstallProgress>(step =>
                activity.Report(StageShare("minecraft") + (StageShare("java") - StageShare("minecraft")) * Math.Clamp(step.Percent, 0, 1), step.Message)),
            cancellationToken);

        Report(progress, "java", Loc.T("Подбираем Java…"));
        // The Java major version read from the installed version data goes to both the resolver
        // and the requirement check, so both see the same number, which may be null.
        int? mojangMajor = ReadMojangJavaMajor(paths.GameDirectory, target.MinecraftVersion);
        // The profile's own Java path takes precedence over the global path from settings.
        string? java = await ResolveJavaAsync(
            target, profile.Runtime?.JavaPath ?? current.JavaPath, current.JavaSelectionPolicy, mojangMajor, cancellationToken);
        // The required major version is computed even when Java was found, because the download
        // and the error message below both need it.
        int requiredJava = javaResolver.GetRequirement(target.MinecraftVersion, target.Loader, mojangMajor).RequiredMajorVersion;
        // Automatic download is tried only when nothing was found, the setting allows it, and both
        // the catalog and installer services exist.
        if (java is null && current.AutoDownloadJava && javaCatalog is not null && javaInstaller is not null)
        {
            java = await DownloadJavaAsync(requiredJava, target, current, progress, cancellationToken);
        }

        if (java is null)
        {
            return ServerConnectResult.Fail(
                "JAVA_NOT_FOUND",
                Loc.F("Не найдена Java {0} для Minecraft {1}. Установите её или включите автозагрузку Java в настройках.", requiredJava, target.MinecraftVersion));
        }

        // The loader name is parsed only after the game and Java are installed, so an unknown name
        // fails here, after those downloads.
        if (!TryParseLoader(target.Loader, out MinecraftLoaderKind loader))
        {
            return ServerConnectResult.Fail("LOADER_UNKNOWN", Loc.F("Загрузчик «{0}» не поддерживается.", target.Loader));
        }

        string versionId = target.MinecraftVersion;
        // Vanilla launches the plain game version id. Any other loader is installed, and its
        // LaunchVersionId replaces the id used to build the launch options.
        if (loader != MinecraftLoaderKind.Vanilla)
        {
            Report(progress, "loader", Loc.F("Устанавливаем {0}…", loader));
            // The Java path found above is handed to the loader installer, which is why the Java
            // step has to come first. A missing loader version is passed as an empty string.
            ClientLoaderInstallResult installed = await loaderInstaller.InstallAsync(
                new ClientLoaderInstallRequest(
                    target.MinecraftVersion, loader, target.LoaderVersion ?? string.Empty, paths.GameDirectory,
                    mirror!, current.LegacyFmlLibraryBaseUrl, java, false),
                new CallbackProgress<MinecraftInstallProgress>(step => Report(progress, "loader", step.Message)),
                cancellationToken);
            versionId = installed.LaunchVersionId;
        }

        // Content entries are installed in list order, and the third tuple part is ignored.
        // Installer progress is discarded, so only the per-key stage message reaches the user.
        foreach ((string key, string kind, string _) in target.RequiredContent)
        {
            Report(progress, "content", Loc.F("Устанавливаем содержимое сервера: {0}…", key));
            IProgress<double> contentProgress = new CallbackProgress<double>(_ => { });
            // A pinned version from ContentVersions is installed when the key has one; otherwise
            // the installer picks the version. The == true test makes a null dictionary count as
            // no pin.
            ContentInstallResult content = target.ContentVersions?.TryGetValue(key, out string? version) == true
                ? await contentInstaller.InstallVersionAsync(kind, key, version, target.InstanceDirectory, contentProgress, cancellationToken)
                : await contentInstaller.InstallAsync(kind, key, target.InstanceDirectory, contentProgress, cancellationToken);
            if (!content.Success)
            {
                // The first failing entry stops the launch. The result is built with the
                // constructor so that the entry's RecoveryFolder travels with the failure.
                return new ServerConnectResult(
                    false,
                    content.ErrorCode ?? "CONTENT_INSTALL_FAILED",
                    content.ErrorMessage ?? Loc.F("Не удалось установить «{0}».", key),
                    null,
                    RecoveryFolder: content.RecoveryFolder);
            }
        }

        bool withoutMods = target.SafeMode?.WithoutMods == true;
        // Mods are skipped when safe mode leaves them out, when the target lists none, or when no
        // resolver is present.
        if (target.ModEntries is { Count: > 0 } entries && modResolver is not null && !withoutMods)
        {
            Report(progress, "mods", Loc.F("Скачиваем моды ({0})…", entries.Count));
            // Mods go into the instance's mods folder. An incomplete resolution makes InstallAsync
            // throw, and this method does not catch it, so it is not turned into a result.
            await modResolver.InstallAsync(
                new ModDependencyResolveRequest(
                    target.MinecraftVersion, target.Loader, Path.Combine(target.InstanceDirectory, "mods"), entries, false, false),
                new CallbackProgress<double>(_ => { }),
                cancellationToken);
        }

        // The file check runs only for targets with an FtServerKey and when the attestation
        // service exists. A non-null result is returned as the refusal.
        if (!string.IsNullOrWhiteSpace(target.FtServerKey) && joinAttestation is not null)
        {
            Report(progress, "client-check", Loc.T("Сверяем файлы сборки с сервером…"));
            if (await CheckClientFilesAsync(target, cancellationToken) is { } refused)
            {
                return refused;
            }
        }

        Report(progress, "authlib", Loc.T("Готовим вход в игру…"));
        (string? loki, string? lokiError) = await ResolveLokiAsync(cancellationToken);
        // A null agent path fails the launch, using the resolver's own error text when it gives
        // one.
        if (loki is null)
        {
            return ServerConnectResult.Fail("AUTHLIB_UNAVAILABLE", lokiError ?? Loc.T("Не удалось подготовить вход в игру."));
        }

        Report(progress, "launch", Loc.T("Запускаем Minecraft…"));
        // This runs before safe mode changes the instance folder.
        FirstLaunchOptions.Ensure(target.InstanceDirectory);
        // The with expression makes a copy carrying the version id from the loader step, so the
        // stored profile is left as it was.
        GameInstance instance = profile.Instance with { LaunchVersionId = versionId };
        // Options are built from the instance, Java, settings and profile runtime (EmptyRuntime
        // when none). The session then applies itself and the agent path on top of them.
        LaunchOptions options = session.Session.ApplyTo(
            BuildOptions(instance, java, current, profile.Runtime ?? EmptyRuntime, target.ServerAddress), loki);
        // Custom commands are stripped only from the options. Files on disk are set aside only
        // when mods or packs are to be left out.
        if (target.SafeMode is { Any: true } safe)
        {
            if (safe.WithoutCustomCommands)
            {
                options = GameSafeMode.WithoutCustomCommands(options);
            }

            if (safe.WithoutMods || safe.WithoutPacks)
            {
                GameSafeMode.Apply(target.InstanceDirectory, safe);
            }
        }

        ServerConnectResult started = await StartGameAsync(options, cancellationToken);
        // Restore is arranged after the start returns, whatever its outcome, and is handed the
        // start result's GameExit. Anything still pending is caught by the check at the top on the
        // next launch.
        if (target.SafeMode is { Any: true })
        {
            GameSafeMode.RestoreWhenDone(target.InstanceDirectory, started.GameExit);
        }

        return started;
    }
}
