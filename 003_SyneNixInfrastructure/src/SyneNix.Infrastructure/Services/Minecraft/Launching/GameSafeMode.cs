using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.RegularExpressions;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Services.Launching;
using SyneNix.Infrastructure.Persistence.Instances;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching;

/// <summary>
/// “Safe mode” launch: community mods and resource packs are set aside and the instance starts like a vanilla one.
///
/// The layout is versioned by <c>FormatVersion</c>. Today the only version is <c>1</c> —
/// mods file names plus instance-relative pack/shader files stored under <c>files/</c>. The current layout is
/// not migrated, because safe mode only ever holds state for the minutes of a single launch and the constraint
/// is “never lose files”, not “survive an upgrade mid-game”.
/// </summary>
public static partial class GameSafeMode
{
    public const string FolderName = ".ft-safe-mode";
    private const string JournalName = "journal.json";
    private const string ModsFolder = "mods";
    private const string FilesFolder = "files";

    // Pack/shader selections are customisation, not content. A vanilla run from the same instance must start
    // clean, so these relative paths carry the “none selected” text while the game runs and the player's own
    // settings are put back afterwards. config/iris.properties and config/oculus.properties are the same
    // OptiFine/Iris enable key in two files; oculus only exists in very old Fabric instances.
    private static readonly (string Relative, Func<string, string> Reset)[] PackSettings =
    [
        ("options.txt", text => ResourcePacks().Replace(IncompatiblePacks().Replace(text, "incompatibleResourcePacks:[]"), "resourcePacks:[]")),
        ("optionsshaders.txt", text => OptiFineShader().Replace(text, "shaderPack=OFF")),
        (Path.Combine("config", "iris.properties"), text => IrisShaders().Replace(text, "enableShaders=false")),
        (Path.Combine("config", "oculus.properties"), text => IrisShaders().Replace(text, "enableShaders=false"))
    ];

    /// <summary>
    /// True when an earlier launch was interrupted before its mods were returned — the instance still has
    /// files parked in <see cref="FolderName"/>. Starting now would restore those mods on top of anything the
    /// provider installed meanwhile, so callers check this first.
    /// </summary>
    public static bool HasPending(string instanceDirectory) => File.Exists(Path.Combine(instanceDirectory, FolderName, JournalName));

    /// <summary>
    /// The launch options of a safe start: custom JVM arguments and the pre-launch, wrapper and post-exit
    /// commands are dropped.
    /// </summary>
    public static LaunchOptions WithoutCustomCommands(LaunchOptions options) => options with
    {
        CustomJvmArguments = string.Empty,
        PreLaunchCommand = null,
        WrapperCommand = null,
        PostExitCommand = null
    };

    /// <summary>
    /// The mods-&amp;-packs tier of the ladder: the game still starts with the whole loader, but no user mod
    /// runs and the client overlay (FancyMenu and friends) listed in <see cref="SafeLaunchOptions.KeepMods"/>
    /// keeps running, so the panel stays usable. The loader part of the start never came into question.
    ///
    /// The journal is the unit of restore: one journal holds both parts, so a pending safe launch still has to
    /// clear before the next one, and a restore failure names folders for mods AND packs rather than the mod
    /// folder alone. Pack and shader selections are held under their instance-relative paths inside the journal.
    /// </summary>
    public static void Apply(string instanceDirectory, SafeLaunchOptions safe)
    {
        // A message here means files from an earlier launch are still parked, so this launch is
        // refused rather than writing a second journal over the first.
        var blocked = RestorePending(instanceDirectory);
        if (blocked is not null)
            throw new IOException(blocked);

        // With neither tier requested, nothing is parked and no journal folder is created.
        if (!safe.WithoutMods && !safe.WithoutPacks)
            return;

        var journalDir = InstanceRootGuard.SafeChildPath(instanceDirectory, FolderName);
        var plan = new Journal(1, [], []);

        // Absent mods is a clean install, not a restore failure: nothing to set aside and nothing to skip.
        var modsDir = Path.Combine(instanceDirectory, ModsFolder);
        // A mods folder that is a reparse point is not touched, and jar files that are reparse
        // points are skipped. KeepMods matches names case-insensitively, and null keeps nothing
        // back.
        if (safe.WithoutMods && Directory.Exists(modsDir) && !File.GetAttributes(modsDir).HasFlag(FileAttributes.ReparsePoint))
            plan.Mods.AddRange(new DirectoryInfo(modsDir).EnumerateFiles("*.jar")
                .Where(file => !file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                .Where(file => safe.KeepMods is null || !safe.KeepMods.Contains(file.Name, StringComparer.OrdinalIgnoreCase))
                .Select(file => file.Name));

        // Only settings files that exist are listed, so a missing one is neither copied nor
        // recreated on restore.
        if (safe.WithoutPacks)
            plan.Files.AddRange(PackSettings.Select(item => item.Relative).Where(relative => File.Exists(Path.Combine(instanceDirectory, relative))));

        // A journal with nothing to restore would only leave an empty folder behind.
        if (plan.Mods.Count == 0 && plan.Files.Count == 0)
            return;

        // Both subfolders are created even when one of them stays empty.
        Directory.CreateDirectory(Path.Combine(journalDir, ModsFolder));
        Directory.CreateDirectory(Path.Combine(journalDir, FilesFolder));

        // Journal first: if the process dies mid-move the next launch restores what is listed instead of
        // leaving files stranded without the tool noticing.
        File.WriteAllText(Path.Combine(journalDir, JournalName), JsonSerializer.Serialize(plan));

        // Packs are copied and reset before any mod moves. If any step throws, RestorePending
        // returns whatever was already parked and the original exception is rethrown.
        try
        {
            foreach (var relative in plan.Files)
            {
                var target = InstanceRootGuard.SafeChildPath(instanceDirectory, relative);
                var copy = Path.Combine(journalDir, FilesFolder, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                // The copy comes before the rewrite. A crash between the two leaves the original
                // text in place, and restore copies the same content back over it.
                File.Copy(target, copy, overwrite: true);
                // Relative came from PackSettings itself, so this ordinal lookup always finds its
                // entry.
                var reset = PackSettings.First(item => item.Relative == relative).Reset;
                File.WriteAllText(target, reset(File.ReadAllText(target)));
            }
            // Mods are moved, not copied, so the loader no longer sees them in mods.
            foreach (var name in plan.Mods)
                File.Move(InstanceRootGuard.SafeChildPath(instanceDirectory, Path.Combine(ModsFolder, name)), Path.Combine(journalDir, ModsFolder, name));
        }
        catch
        {
            RestorePending(instanceDirectory);
            throw;
        }
    }

    /// <summary>
    /// Puts the mods back once the safe launch ended. Nothing is deleted unless every file copies back, and a
    /// name clash with a mod that appeared while the game ran keeps its place — the parked copy stays in the
    /// journal for the next launch, whose preflight surfaces it if the clash persists.
    ///
    /// Returns <c>null</c> on success, otherwise a conflict/error message for that preflight.
    /// </summary>
    public static string? RestorePending(string instanceDirectory)
    {
        var journalDir = Path.Combine(instanceDirectory, FolderName);
        var journal = Path.Combine(journalDir, JournalName);
        if (!File.Exists(journal))
            return null;

        try
        {
            // The journal is checked for reparse points before its contents are trusted to name
            // files to move.
            InstanceRootGuard.EnsureNoReparsePoints(journal);
            var plan = JsonSerializer.Deserialize<Journal>(File.ReadAllText(journal))
                       ?? throw new InvalidDataException("Empty safe mode journal.");

            // Packs first and unconditionally: nothing user-added lives at these exact instance-relative
            // paths, so overwriting them restores the player's own selection.
            var deferred = new List<string>();
            // A listed file with no parked copy, for example after a crash before the copy, is
            // skipped and its current text is kept.
            foreach (var relative in plan.Files)
            {
                var parked = Path.Combine(journalDir, FilesFolder, relative);
                if (File.Exists(parked))
                    File.Copy(parked, InstanceRootGuard.SafeChildPath(instanceDirectory, relative), overwrite: true);
            }

            foreach (var name in plan.Mods)
            {
                var parked = Path.Combine(journalDir, ModsFolder, name);
                // A listed mod that is no longer parked was never moved or was already returned.
                if (!File.Exists(parked))
                    continue;

                var target = InstanceRootGuard.SafeChildPath(instanceDirectory, Path.Combine(ModsFolder, name));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // An existing mod at the target keeps its place, and the parked jar stays in the
                // journal.
                if (File.Exists(target))
                {
                    deferred.Add(name);
                    continue;
                }

                File.Move(parked, target);
            }

            // A partial return keeps the journal naming what is still owed, so the folder stays for that
            // next launch instead of pretending the restore finished.
            if (deferred.Count > 0)
            {
                // Files is emptied because the packs were already written back, so the rewritten
                // journal names only the clashing mods. The next Apply runs this restore again and
                // throws if the clash remains.
                File.WriteAllText(journal, JsonSerializer.Serialize(plan with { Mods = deferred, Files = [] }));
                // The message lists at most five names.
                return Loc.F(
                    "Моды, отложенные безопасным режимом, не вернулись: в папке mods уже есть файлы с такими именами ({0}). Они лежат в папке «{1}» сборки.",
                    string.Join(", ", deferred.Take(5)), FolderName);
            }

            // This point is reached only when every parked mod went back. Deleting the folder also
            // clears HasPending.
            Directory.Delete(journalDir, recursive: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // Only these exception types become a message, and any other type propagates. The
            // journal stays in place either way, so HasPending remains true.
            return Loc.F(
                "Не удалось вернуть файлы после безопасного режима: {0} Они лежат в папке «{1}» сборки.",
                ex.Message, FolderName);
        }
    }

    /// <summary>
    /// The restore after a safe launch belongs to the game's lifetime: the panel queues commands right after
    /// StartAsync returns, and restoring then would remove a client overlay that is about to be added. The
    /// caller still owns the exit result it observes.
    /// </summary>
    public static void RestoreWhenDone(string instanceDirectory, Task<GameProcessResult>? gameExit)
    {
        // With no exit task to wait for, the restore runs immediately.
        if (gameExit is null)
        {
            RestorePending(instanceDirectory);
            return;
        }

        // The continuation runs whether the game task completes, faults or is cancelled. Its
        // message is discarded here and surfaces at the next Apply.
        _ = gameExit.ContinueWith(_ => RestorePending(instanceDirectory), TaskScheduler.Default);
    }

    // “options.txt” and a whitespace form of the line are both seen; a missing pair leaves the field untouched
    // rather than guessing where to put it.
    [GeneratedRegex(@"^resourcePacks:[^\r\n]*", RegexOptions.Multiline)]
    private static partial Regex ResourcePacks();

    /// <summary>
    /// Multiline makes ^ match at every line start, and Replace rewrites every matching line, not
    /// only the first.
    /// </summary>
    [GeneratedRegex(@"^incompatibleResourcePacks:[^\r\n]*", RegexOptions.Multiline)]
    private static partial Regex IncompatiblePacks();

    /// <summary>
    /// [^\r\n]* stops before a carriage return, so CRLF line endings survive the replacement.
    /// </summary>
    [GeneratedRegex(@"^shaderPack=[^\r\n]*", RegexOptions.Multiline)]
    private static partial Regex OptiFineShader();

    [GeneratedRegex(@"^enableShaders=[^\r\n]*", RegexOptions.Multiline)]
    private static partial Regex IrisShaders();

    /// <summary>
    /// Mods holds bare file names under mods, and Files holds instance-relative paths. Both restore
    /// through the same journal.
    /// </summary>
    private sealed record Journal(int FormatVersion, List<string> Mods, List<string> Files);
}
