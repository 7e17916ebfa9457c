using System.Globalization;
using System.IO.Compression;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Servers;
using SyneNix.Core.Services.Instances;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Security.Archives;

namespace SyneNix.Infrastructure.Services.Minecraft.Servers;

/// <summary>
/// Zip copies of a local server's worlds and access lists (<c>world</c>, <c>world_nether</c>, <c>world_the_end</c>,
/// <c>server.properties</c>, <c>whitelist.json</c>, <c>ops.json</c>), kept under the launcher's data root rather than
/// in the server folder, at most <see cref="KeepPerReason"/> per reason. Same rules as the builds' copies: links are
/// neither followed nor restored, a restore refuses foreign entries and any folder that is not the server's own.
/// </summary>
public sealed class LocalServerBackupService(AppPaths paths)
{
    private const int KeepPerReason = 5;
    private const string TimeFormat = "yyyyMMdd-HHmmss-fff";

    private static readonly string[] Worlds = ["world", "world_nether", "world_the_end"];
    private static readonly string[] Included = [.. Worlds, "server.properties", "whitelist.json", "ops.json"];
    private static readonly EnumerationOptions AllEntries = new() { AttributesToSkip = 0 };

    /// <summary>The server's copies, newest first.</summary>
    public IReadOnlyList<InstanceBackup> List(Guid serverId)
    {
        var folder = new DirectoryInfo(BackupDirectory(serverId));
        if (!folder.Exists)
            return [];
        return folder.EnumerateFiles("*.zip")
            .Select(Describe)
            .OfType<InstanceBackup>()
            .OrderByDescending(item => item.CreatedAtUtc)
            .ToList();
    }

    /// <summary>Null when the server has no world or settings yet.</summary>
    public Task<InstanceBackup?> CreateAsync(Guid serverId, string directory, string reason, CancellationToken cancellationToken)
        => Task.Run(() => Create(serverId, directory, reason, null, cancellationToken), cancellationToken);

    /// <summary>
    /// Saves the current state as a "beforerestore" copy, then replaces the worlds the copy holds and overwrites its
    /// files; returns the names of the restored worlds.
    /// </summary>
    public async Task<IReadOnlyList<string>> RestoreAsync(Guid serverId, string directory, InstanceBackup backup,
        CancellationToken cancellationToken)
    {
        string archive = Path.GetFullPath(backup.Path);
        if (!List(serverId).Any(item => SamePath(item.Path, archive)))
            throw new InvalidOperationException(Loc.T("Эта копия не относится к серверу или уже удалена."));
        string root = Path.GetFullPath(directory);
        var profiles = await JsonFileStore.ReadAsync<List<LocalServerProfile>>(paths.LocalServersFile, cancellationToken) ?? [];
        if (!profiles.Any(profile => profile.Id == serverId && SamePath(profile.WorkingDirectory, root)))
            throw new InvalidOperationException(Loc.T("Папка не принадлежит этому серверу — копия в неё не восстанавливается."));

        return await Task.Run<IReadOnlyList<string>>(() =>
        {
            InstanceRootGuard.EnsureNoReparsePoints(root);
            using var zip = ZipFile.OpenRead(archive);
            // Every entry is checked before anything in the server folder changes.
            var entries = zip.Entries.Select(entry => (Entry: entry, Target: Destination(root, entry))).ToList();
            Create(serverId, root, "beforerestore", archive, cancellationToken);

            var worlds = entries.Select(item => WorldName(item.Entry.FullName)).OfType<string>()
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
            foreach (string world in worlds)
            {
                string folder = InstanceRootGuard.SafeChildPath(root, world);
                InstanceRootGuard.EnsureNoReparsePoints(folder);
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
    }

    private string BackupDirectory(Guid serverId) => Path.Combine(paths.Root, "server-backups", serverId.ToString("N"));

    private InstanceBackup? Create(Guid serverId, string directory, string reason, string? keep,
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

        string folder = BackupDirectory(serverId);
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

        foreach (var old in List(serverId)
                     .Where(item => item.Reason == tag && (keep is null || !SamePath(item.Path, keep)))
                     .Skip(KeepPerReason))
            File.Delete(old.Path);

        return Describe(new FileInfo(target));
    }

    // Files under an included name, links and the server's world lock left out.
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

    private static string Destination(string root, ZipArchiveEntry entry)
    {
        // Unix file type in the high word of the external attributes: 0xA000 is a symbolic link.
        if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
            throw new InvalidDataException(Loc.F("В копии есть ссылка «{0}» — копия не восстанавливается.", entry.FullName));
        string name = entry.FullName.Replace('\\', '/');
        if (!Included.Contains(name.Split('/')[0], StringComparer.Ordinal))
            throw new InvalidDataException(Loc.F("В копии есть посторонний файл «{0}» — копия не восстанавливается.", entry.FullName));
        ArchivePathGuard.GetSafeDestination(root, name);
        return InstanceRootGuard.SafeChildPath(root, name.TrimEnd('/'));
    }

    private static string? WorldName(string entryName)
    {
        string[] parts = entryName.Replace('\\', '/').Split('/');
        return parts.Length >= 2 && Worlds.Contains(parts[0], StringComparer.Ordinal) ? parts[0] : null;
    }

    // Letters and digits only, so "before-restore" and "beforerestore" are one reason.
    private static string Tag(string reason)
    {
        string tag = new(reason.ToLowerInvariant().Where(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9')).ToArray());
        return tag.Length == 0 ? "manual" : tag;
    }

    private static bool SamePath(string first, string second)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
