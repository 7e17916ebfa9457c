using System.Globalization;
using System.IO.Compression;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Instances;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Security.Archives;

namespace SyneNix.Infrastructure.Persistence.Instances;

/// <summary>
/// Zip copies of a build's worlds and settings (<c>saves/</c>, <c>config/</c>, the options files, <c>servers.dat</c>),
/// kept under the launcher's data root rather than inside the build, at most <see cref="KeepPerReason"/> per reason.
/// Links are neither followed when a copy is made nor written back when one is restored.
/// </summary>
public sealed class InstanceBackupService(AppPaths paths) : IInstanceBackupService
{
    private const int KeepPerReason = 5;
    private const string WorldsFolder = "saves";
    private const string TimeFormat = "yyyyMMdd-HHmmss-fff";

    // What a copy holds; a restore refuses any entry outside these names.
    private static readonly string[] Included =
        [WorldsFolder, "config", "options.txt", "optionsof.txt", "optionsshaders.txt", "servers.dat"];

    private static readonly EnumerationOptions AllEntries = new() { AttributesToSkip = 0 };

    public string GetBackupDirectory(Guid instanceId)
        => Path.Combine(paths.Root, "instance-backups", instanceId.ToString("N"));

    /// <summary>
    /// Null when the build has no worlds or settings yet. With <paramref name="skipIfNewerThan"/>, the newest copy is
    /// returned instead of a new one while it is younger than that.
    /// </summary>
    public Task<InstanceBackup?> CreateAsync(Guid instanceId, string directory, string reason,
        TimeSpan? skipIfNewerThan, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            if (skipIfNewerThan is { } age && List(instanceId).FirstOrDefault() is { } latest
                && DateTimeOffset.UtcNow - latest.CreatedAtUtc < age)
                return latest;
            return Create(instanceId, directory, reason, null, cancellationToken);
        }, cancellationToken);

    public Task<IReadOnlyList<InstanceBackup>> ListAsync(Guid instanceId, CancellationToken cancellationToken)
        => Task.FromResult(List(instanceId));

    /// <summary>
    /// Saves the current state as a "before-restore" copy, then replaces the worlds the copy holds and overwrites its
    /// settings files; other worlds stay. Returns the names of the restored worlds.
    /// </summary>
    public Task<IReadOnlyList<string>> RestoreAsync(Guid instanceId, string directory, InstanceBackup backup,
        CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<string>>(() =>
        {
            string archive = Path.GetFullPath(backup.Path);
            if (!List(instanceId).Any(item => SamePath(item.Path, archive)))
                throw new InvalidOperationException(Loc.T("Эта копия не относится к сборке или уже удалена."));
            string root = Path.GetFullPath(directory);
            if (!InstanceRootGuard.HasOwnerMarker(root, instanceId))
                throw new InvalidOperationException(
                    Loc.T("Папка не принадлежит этой сборке — копия в неё не восстанавливается."));
            InstanceRootGuard.EnsureNoReparsePoints(root);

            using var zip = ZipFile.OpenRead(archive);
            // Every entry is checked before anything in the build changes.
            var entries = zip.Entries.Select(entry => (Entry: entry, Target: Destination(root, entry))).ToList();
            Create(instanceId, root, "before-restore", archive, cancellationToken);

            var worlds = entries.Select(item => WorldName(item.Entry.FullName)).OfType<string>()
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
            foreach (string world in worlds)
            {
                string folder = InstanceRootGuard.SafeChildPath(root, WorldsFolder + "/" + world);
                InstanceRootGuard.EnsureNoReparsePoints(folder);
                // Links inside the world are removed as links; what they point at is not touched.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
            }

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

            return worlds;
        }, cancellationToken);

    private InstanceBackup? Create(Guid instanceId, string directory, string reason, string? keep,
        CancellationToken cancellationToken)
    {
        string root = Path.GetFullPath(directory);
        InstanceRootGuard.EnsureNoReparsePoints(root);
        var files = Included
            .Select(name => Path.Combine(root, name))
            .SelectMany(path => Collect(Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path)))
            .ToList();
        if (files.Count == 0)
            return null;

        string folder = GetBackupDirectory(instanceId);
        Directory.CreateDirectory(folder);
        string tag = Tag(reason);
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
                    var entry = zip.CreateEntry(Path.GetRelativePath(root, file).Replace('\\', '/'),
                        CompressionLevel.Fastest);
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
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

        foreach (var old in List(instanceId)
                     .Where(item => item.Reason == tag && (keep is null || !SamePath(item.Path, keep)))
                     .Skip(KeepPerReason))
            File.Delete(old.Path);

        return Describe(new FileInfo(target));
    }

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

    private IReadOnlyList<InstanceBackup> List(Guid instanceId)
    {
        var folder = new DirectoryInfo(GetBackupDirectory(instanceId));
        if (!folder.Exists)
            return [];
        return folder.EnumerateFiles("*.zip")
            .Select(Describe)
            .OfType<InstanceBackup>()
            .OrderByDescending(item => item.CreatedAtUtc)
            .ToList();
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

    private static string Destination(string root, ZipArchiveEntry entry)
    {
        // Unix file type in the high word of the external attributes: 0xA000 is a symbolic link.
        if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
            throw new InvalidDataException(Loc.F("В копии есть ссылка «{0}» — копия не восстанавливается.",
                entry.FullName));
        string name = entry.FullName.Replace('\\', '/');
        if (!Included.Contains(name.Split('/')[0], StringComparer.Ordinal))
            throw new InvalidDataException(Loc.F("В копии есть посторонний файл «{0}» — копия не восстанавливается.",
                entry.FullName));
        ArchivePathGuard.GetSafeDestination(root, name);
        return InstanceRootGuard.SafeChildPath(root, name.TrimEnd('/'));
    }

    private static string? WorldName(string entryName)
    {
        string[] parts = entryName.Replace('\\', '/').Split('/');
        return parts.Length >= 3 && parts[0] == WorldsFolder && parts[1].Length > 0 ? parts[1] : null;
    }

    private static string Tag(string reason)
    {
        string tag = new(reason.ToLowerInvariant().Where(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')
            .ToArray());
        return tag.Length == 0 ? "manual" : tag;
    }

    private static bool SamePath(string first, string second)
        => string.Equals(Path.GetFullPath(first), Path.GetFullPath(second),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
