/*
 * Keeps a JSON record at the instance root of the mod, resource pack and shader pack files last
 * installed. Reconcile turns the new install paths into relative slash form and reads the old
 * record through Read. It moves any previously recorded file that is no longer installed into a
 * timestamped quarantine folder, then saves the new set through Write.
 */
using SyneNix.Infrastructure.Persistence.Instances;
using System.Text.Json;
namespace SyneNix.Infrastructure.Services.Minecraft.Mods;
public static class InstalledModsLedger
{
    public const string FileName = ".ft-mods.json";
    private static readonly string[] AllowedFolders = ["mods/", "resourcepacks/", "shaderpacks/"];
    private sealed record Ledger(string[] Files);
    public static IReadOnlyList<string> Reconcile(string instanceDirectory, IReadOnlyCollection<string> installedFiles, DateTimeOffset now)
    {
        // The case-insensitive set makes "Mods/A.jar" and "mods/a.jar" count as the same entry.
        HashSet<string> current = installedFiles.Select(path => Path.GetRelativePath(instanceDirectory, path).Replace('\\', '/')).Where(IsAllowed).ToHashSet(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<string> previous = Read(instanceDirectory);
        // With nothing old or new, no ledger file is created.
        if (previous.Count == 0 && current.Count == 0) return Array.Empty<string>();
        var removed = new List<string>();
        // Millisecond precision gives each run its own quarantine folder.
        string quarantineRoot = $".ft-replaced/{now:yyyyMMdd-HHmmss-fff}-removed";
        foreach (string relative in previous.Where(path => !current.Contains(path)))
        {
            string source;
            try { source = InstanceRootGuard.SafeChildPath(instanceDirectory, relative); }
            catch (InvalidDataException) { continue; }
            if (!File.Exists(source)) continue;
            string destination = InstanceRootGuard.SafeChildPath(instanceDirectory, quarantineRoot + "/" + relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Move(source, destination, overwrite: true);
            removed.Add(relative);
        }
        // The ledger is written only after every move succeeds, so a failed move leaves the old
        // list for the next run.
        Write(instanceDirectory, current);
        return removed;
    }
    public static IReadOnlyList<string> Read(string instanceDirectory)
    {
        string path = Path.Combine(instanceDirectory, FileName);
        try
        {
            // A file over 1 MiB is treated like a missing or unreadable one, as an empty ledger.
            if (!File.Exists(path) || new FileInfo(path).Length > 1024 * 1024) return Array.Empty<string>();
            string[] files = JsonSerializer.Deserialize<Ledger>(File.ReadAllText(path))?.Files ?? Array.Empty<string>();
            return files.Where(file => file is not null && IsAllowed(file)).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return Array.Empty<string>(); }
    }
    private static void Write(string instanceDirectory, IEnumerable<string> files)
    {
        string path = InstanceRootGuard.SafeChildPath(instanceDirectory, FileName);
        // Writing to a temp file and then replacing the ledger avoids leaving a half-written
        // ledger.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new Ledger(files.OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray())));
        File.Move(temp, path, overwrite: true);
    }
    private static bool IsAllowed(string relative)
    {
        string normalized = relative.Replace('\\', '/');
        return AllowedFolders.Any(folder => normalized.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
               && !normalized.Contains("..", StringComparison.Ordinal)
               && normalized.Count(ch => ch == '/') is 1;
    }
}
