using System.IO.Compression;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Servers;
using SyneNix.Core.Services.Instances;
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Services.Minecraft.Servers;

/// <summary>
/// Zip copies of a local server's worlds and access lists (<c>world</c>, <c>world_nether</c>, <c>world_the_end</c>,
/// <c>server.properties</c>, <c>whitelist.json</c>, <c>ops.json</c>), kept under the launcher's data root rather than
/// in the server folder, at most <see cref="BackupArchive.KeepPerReason"/> per reason. Same rules as the builds' copies: links are
/// neither followed nor restored, a restore refuses foreign entries and any folder that is not the server's own.
/// </summary>
public sealed class LocalServerBackupService(AppPaths paths)
{
    private static readonly string[] Worlds = ["world", "world_nether", "world_the_end"];
    private static readonly string[] Included = [.. Worlds, "server.properties", "whitelist.json", "ops.json"];

    /// <summary>The server's copies, newest first.</summary>
    public IReadOnlyList<InstanceBackup> List(Guid serverId) => BackupArchive.List(BackupDirectory(serverId));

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
        // The path must match one of this server's own listed copies, so any other file is refused
        // before anything is read.
        if (!List(serverId).Any(item => BackupArchive.SamePath(item.Path, archive)))
            throw new InvalidOperationException(Loc.T("Эта копия не относится к серверу или уже удалена."));
        string root = Path.GetFullPath(directory);
        var profiles = await JsonFileStore.ReadAsync<List<LocalServerProfile>>(paths.LocalServersFile, cancellationToken) ?? [];
        // The folder must be the working directory stored in this server's profile, not just any
        // folder the caller names.
        if (!profiles.Any(profile => profile.Id == serverId && BackupArchive.SamePath(profile.WorkingDirectory, root)))
            throw new InvalidOperationException(Loc.T("Папка не принадлежит этому серверу — копия в неё не восстанавливается."));

        return await Task.Run<IReadOnlyList<string>>(() =>
        {
            InstanceRootGuard.EnsureNoReparsePoints(root);
            using var zip = ZipFile.OpenRead(archive);
            // Every entry is checked before anything in the server folder changes.
            var entries = BackupArchive.Targets(zip, root, Included);
            // This runs only after Targets has accepted every entry, so a refused archive leaves
            // no "beforerestore" copy behind. The archive being restored is passed as keep.
            Create(serverId, root, "beforerestore", archive, cancellationToken);

            // Only worlds present in the copy are deleted and re-extracted. A world the copy lacks
            // stays untouched. Ordinal sorting makes the returned list stable.
            var worlds = entries.Select(item => WorldName(item.Entry.FullName)).OfType<string>()
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
            foreach (string world in worlds)
            {
                string folder = InstanceRootGuard.SafeChildPath(root, world);
                // A world folder that is a link is refused before the recursive delete can reach
                // through it.
                InstanceRootGuard.EnsureNoReparsePoints(folder);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
            }

            BackupArchive.Extract(entries, cancellationToken);

            return worlds;
        }, cancellationToken);
    }

    private string BackupDirectory(Guid serverId) => Path.Combine(paths.Root, "server-backups", serverId.ToString("N"));

    private InstanceBackup? Create(Guid serverId, string directory, string reason, string? keep,
        CancellationToken cancellationToken)
        => BackupArchive.Create(directory, Included, BackupDirectory(serverId), Tag(reason), keep, cancellationToken);

    private static string? WorldName(string entryName)
    {
        string[] parts = entryName.Replace('\\', '/').Split('/');
        // Only entries inside a world folder count: "world\region\r.0.0.mca" gives "world", while
        // "server.properties" or a bare "world" gives null.
        return parts.Length >= 2 && Worlds.Contains(parts[0], StringComparer.Ordinal) ? parts[0] : null;
    }

    // Letters and digits only, so "before-restore" and "beforerestore" are one reason.
    private static string Tag(string reason)
    {
        string tag = new(reason.ToLowerInvariant().Where(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9')).ToArray());
        // "Before Restore!" gives "beforerestore"; a reason with no Latin letters or digits
        // becomes "manual".
        return tag.Length == 0 ? "manual" : tag;
    }
}
