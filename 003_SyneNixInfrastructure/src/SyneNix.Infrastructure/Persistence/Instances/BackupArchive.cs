using System.Globalization;
using System.IO.Compression;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Instances;
using SyneNix.Infrastructure.Security.Archives;

namespace SyneNix.Infrastructure.Persistence.Instances;

/// <summary>
/// The zip copies that builds and local servers share: the included names of a folder in one zip named by its time
/// and reason, at most <see cref="KeepPerReason"/> per reason. Links are neither followed when a copy is made nor
/// written back when one is restored; a restore refuses any entry outside the included names.
/// </summary>
internal static class BackupArchive
{
    public const int KeepPerReason = 5;
    private const string TimeFormat = "yyyyMMdd-HHmmss-fff";

    private static readonly EnumerationOptions AllEntries = new() { AttributesToSkip = 0 };

    /// <summary>The copies in <paramref name="folder"/>, newest first.</summary>
    public static IReadOnlyList<InstanceBackup> List(string folder)
    {
        var directory = new DirectoryInfo(folder);
        if (!directory.Exists)
            return [];
        return directory.EnumerateFiles("*.zip")
            .Select(Describe)
            .OfType<InstanceBackup>()
            .OrderByDescending(item => item.CreatedAtUtc)
            .ToList();
    }

    /// <summary>
    /// Copies the included names of <paramref name="directory"/> into <paramref name="folder"/>; null when there is
    /// nothing to copy. Older copies of the same reason beyond the limit are deleted, <paramref name="keep"/> never.
    /// </summary>
    public static InstanceBackup? Create(string directory, IReadOnlyList<string> included, string folder, string tag,
        string? keep, CancellationToken cancellationToken)
    {
        string root = Path.GetFullPath(directory);
        InstanceRootGuard.EnsureNoReparsePoints(root);
        var files = included
            .Select(name => Path.Combine(root, name))
            .SelectMany(path => Collect(Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path)))
            .ToList();
        if (files.Count == 0)
            return null;

        Directory.CreateDirectory(folder);
        string name = DateTimeOffset.UtcNow.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);
        string target = Path.Combine(folder, $"{name}_{tag}.zip");
        string temporary = Path.Combine(folder, $"{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var entry = zip.CreateEntry(Path.GetRelativePath(root, file).Replace('\\', '/'), CompressionLevel.Fastest);
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var sink = entry.Open();
                    source.CopyTo(sink);
                }
            }

            File.Move(temporary, target);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }

        foreach (var old in List(folder)
                     .Where(item => item.Reason == tag && (keep is null || !SamePath(item.Path, keep)))
                     .Skip(KeepPerReason))
            File.Delete(old.Path);

        return Describe(new FileInfo(target));
    }

    /// <summary>Where each entry of a copy goes under <paramref name="root"/>; every entry is checked before anything changes.</summary>
    public static List<(ZipArchiveEntry Entry, string Target)> Targets(ZipArchive zip, string root, IReadOnlyList<string> included)
        => zip.Entries.Select(entry => (Entry: entry, Target: Destination(root, entry, included))).ToList();

    /// <summary>Writes the entries out, over the files that are there.</summary>
    public static void Extract(IEnumerable<(ZipArchiveEntry Entry, string Target)> entries, CancellationToken cancellationToken)
    {
        foreach (var (entry, target) in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            InstanceRootGuard.EnsureNoReparsePoints(target);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    public static bool SamePath(string first, string second)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // Files under an included name, links and the game's world lock left out.
    private static IEnumerable<string> Collect(FileSystemInfo entry)
    {
        if (!entry.Exists || entry.Attributes.HasFlag(FileAttributes.ReparsePoint)
            || string.Equals(entry.Name, "session.lock", StringComparison.OrdinalIgnoreCase))
            yield break;
        if (entry is not DirectoryInfo folder)
        {
            yield return entry.FullName;
            yield break;
        }

        foreach (var child in folder.EnumerateFileSystemInfos("*", AllEntries))
        {
            foreach (string file in Collect(child))
                yield return file;
        }
    }

    // A copy's file name carries its time and reason: "20250101-120000-000_manual.zip".
    private static InstanceBackup? Describe(FileInfo file)
    {
        string[] parts = Path.GetFileNameWithoutExtension(file.Name).Split('_', 2);
        if (!file.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
            || file.Attributes.HasFlag(FileAttributes.ReparsePoint)
            || parts.Length != 2
            || !DateTime.TryParseExact(parts[0], TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime created))
            return null;
        return new InstanceBackup(file.FullName, new DateTimeOffset(created, TimeSpan.Zero), parts[1], file.Length);
    }

    private static string Destination(string root, ZipArchiveEntry entry, IReadOnlyList<string> included)
    {
        // Unix file type in the high word of the external attributes: 0xA000 is a symbolic link.
        if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
            throw new InvalidDataException(Loc.F("В копии есть ссылка «{0}» — копия не восстанавливается.", entry.FullName));
        string name = entry.FullName.Replace('\\', '/');
        if (!included.Contains(name.Split('/')[0], StringComparer.Ordinal))
            throw new InvalidDataException(Loc.F("В копии есть посторонний файл «{0}» — копия не восстанавливается.", entry.FullName));
        ArchivePathGuard.GetSafeDestination(root, name);
        return InstanceRootGuard.SafeChildPath(root, name.TrimEnd('/'));
    }
}
