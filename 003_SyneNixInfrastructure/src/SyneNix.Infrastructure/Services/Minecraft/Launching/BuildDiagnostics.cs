/*
 * Produces an ordered list of read-only check lines for one build: folder status, installed
 * Minecraft version, Java, mods and free disk space. CheckVersion reads the version JSON and
 * passes any Java major version it finds on to CheckJavaAsync. The mods check runs only when the
 * folder status allows changes. Each check returns a line with a level instead of throwing for
 * expected failures, so the page always gets a full list.
 */
using System.Text.Json;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Instances;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Java;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>One line of a build check: what was checked, how it went, and what to do about it.</summary>
public sealed record BuildCheck(string Title, DiagnosticLevel Level, string Message);

/// <summary>
/// The build page's check: looks, without changing anything, at what a launch of the build needs — its folder, the
/// installed Minecraft version, a suitable Java, readable mods without duplicates, and free disk space.
/// </summary>
public sealed class BuildDiagnostics(IInstanceManagerService instances, IJavaResolver javaResolver, AppPaths paths)
{
    /// <summary>
    /// Thresholds use binary units: below 512 MiB free is a Problem, below 2 GiB is a Warning, and
    /// anything else is Ok.
    /// </summary>
    private const long Gigabyte = 1024L * 1024 * 1024;
    private const long LowSpaceBytes = 2 * Gigabyte;
    private const long NoSpaceBytes = Gigabyte / 2;

    public async Task<IReadOnlyList<BuildCheck>> RunAsync(Guid instanceId, CancellationToken cancellationToken)
    {
        // If the profile is missing, the result is a single Problem line and none of the other
        // checks run.
        var profile = (await instances.GetProfilesAsync(cancellationToken))
            .FirstOrDefault(item => item.Instance.Id == instanceId);
        if (profile is null)
            return [new(Loc.T("Сборка"), DiagnosticLevel.Problem, Loc.T("Сборка не найдена. Обновите список сборок."))];

        var instance = profile.Instance;
        var status = await instances.GetRootStatusAsync(instanceId, cancellationToken);
        var checks = new List<BuildCheck>
        {
            status.AllowsChanges()
                ? new(Loc.T("Папка сборки"), DiagnosticLevel.Ok, Loc.T("Папка сборки в порядке."))
                : new(Loc.T("Папка сборки"), DiagnosticLevel.Problem,
                    status.Describe() ?? Loc.T("Папка сборки недоступна."))
        };

        // javaMajor stays null when the version file is missing or unreadable, and the Java check
        // then relies only on the resolver's own rules.
        var (versionCheck, javaMajor) = CheckVersion(instance.MinecraftVersion);
        checks.Add(versionCheck);
        checks.Add(await CheckJavaAsync(profile, javaMajor, cancellationToken));
        // Files of a folder the launcher refuses are not looked into.
        if (status.AllowsChanges())
            checks.Add(CheckMods(Path.Combine(instance.Directory, "mods")));
        // If the build folder does not exist yet, the space check measures the drive of the app
        // root instead, so it still gives a result.
        checks.Add(CheckSpace(Directory.Exists(instance.Directory) ? instance.Directory : paths.Root));
        return checks;
    }

    // Also returns the Java line Mojang asks for in the version's JSON (javaVersion.majorVersion), when it says.
    private (BuildCheck Check, int? JavaMajor) CheckVersion(string version)
    {
        string title = Loc.T("Minecraft");
        string file = Path.Combine(paths.GameDirectory, "versions", version, version + ".json");
        if (!File.Exists(file))
            return (new(title, DiagnosticLevel.Problem,
                Loc.F("Minecraft {0} не установлен. Лаунчер скачает его при запуске сборки — нужен интернет.", version)),
                null);

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            // For example, {"javaVersion":{"majorVersion":17}} yields 17. A missing block, a
            // non-object, a non-integer or a value of 0 or less yields null, and the line is still
            // Ok.
            int? major = document.RootElement.TryGetProperty("javaVersion", out var java)
                         && java.ValueKind == JsonValueKind.Object
                         && java.TryGetProperty("majorVersion", out var value)
                         && value.TryGetInt32(out int number) && number > 0
                ? number
                : null;
            return (new(title, DiagnosticLevel.Ok, Loc.F("Minecraft {0} установлен.", version)), major);
        }
        catch (JsonException)
        {
            return (new(title, DiagnosticLevel.Problem,
                Loc.F("Файл версии Minecraft {0} повреждён: {1}. Удалите его — лаунчер скачает версию заново.",
                    version, file)), null);
        }
    }

    private async Task<BuildCheck> CheckJavaAsync(GameInstanceProfile profile, int? javaMajor,
        CancellationToken cancellationToken)
    {
        string title = Loc.T("Java");
        string? configured = profile.Runtime?.JavaPath;
        // A configured path that no longer points to a file is passed over without comment, and
        // the search for installed Java takes its place.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return new(title, DiagnosticLevel.Ok, Loc.F("Используется Java из настроек сборки: {0}", configured));

        var instance = profile.Instance;
        var installed = await javaResolver.FindInstalledJavaAsync(cancellationToken);
        if (javaResolver.ChooseBestJava(instance.MinecraftVersion, instance.Loader, installed, false, javaMajor)
            is { } best)
            return new(title, DiagnosticLevel.Ok, Loc.F("Java {0}: {1}", best.MajorVersion, best.Path));

        // This is only a Warning, not a Problem, because the message expects the launcher to
        // download the missing Java at launch.
        int required = javaResolver.GetRequirement(instance.MinecraftVersion, instance.Loader, javaMajor)
            .RequiredMajorVersion;
        return new(title, DiagnosticLevel.Warning, Loc.F(
            "Java {0} не найдена. Лаунчер скачает её при запуске, если в настройках включена автозагрузка Java; иначе установите Java {0}.",
            required));
    }

    private static BuildCheck CheckMods(string folder)
    {
        string title = Loc.T("Моды");
        if (!Directory.Exists(folder))
            return new(title, DiagnosticLevel.Ok, Loc.T("Папки mods нет — сборка запускается без модов."));
        try
        {
            // ModJars reads an unreadable folder as empty; this tells the two apart.
            _ = Directory.EnumerateFileSystemEntries(folder).Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(title, DiagnosticLevel.Problem, Loc.F("Папка mods не читается: {0}", exception.Message));
        }

        var jars = ModJars.Read(folder);
        // Mod ids are compared without regard to case, and only distinct file names are counted.
        // For example, a.jar declaring "sodium" and b.jar declaring "Sodium" give "sodium (a.jar,
        // b.jar)", while one jar listing the same id twice is not a duplicate.
        var duplicates = jars
            .SelectMany(jar => jar.Ids.Select(id => (Id: id, jar.FileName)))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(item => item.FileName).Distinct().Count() > 1)
            .Select(group => Loc.F("{0} ({1})", group.Key, string.Join(", ", group.Select(item => item.FileName))))
            .ToList();
        // The Ok count is the number of jar files read, not the number of mod ids.
        return duplicates.Count > 0
            ? new(title, DiagnosticLevel.Problem, Loc.F(
                "Один и тот же мод установлен несколько раз: {0}. Оставьте по одному файлу каждого мода.",
                string.Join("; ", duplicates)))
            : new(title, DiagnosticLevel.Ok, Loc.F("Модов: {0}, повторов нет.", jars.Count));
    }

    private static BuildCheck CheckSpace(string folder)
    {
        string title = Loc.T("Место на диске");
        long free;
        try
        {
            // On Windows a drive is named by its root; elsewhere any path on the file system will do.
            free = new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(Path.GetFullPath(folder))! : folder)
                .AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or ArgumentException)
        {
            return new(title, DiagnosticLevel.Unknown, Loc.T("Не удалось узнать, сколько места осталось на диске."));
        }

        // For example, 1610612736 bytes free gives 1.5, which falls between the two thresholds and
        // produces a Warning.
        string text = Loc.F("{0:0.#} ГБ", free / (double)Gigabyte);
        return free < NoSpaceBytes
            ? new(title, DiagnosticLevel.Problem,
                Loc.F("На диске осталось {0} — игре и загрузкам не хватит места. Освободите место.", text))
            : free < LowSpaceBytes
                ? new(title, DiagnosticLevel.Warning,
                    Loc.F("На диске осталось {0} — обновления и новые миры могут не поместиться.", text))
                : new(title, DiagnosticLevel.Ok, Loc.F("Свободно {0}.", text));
    }
}
