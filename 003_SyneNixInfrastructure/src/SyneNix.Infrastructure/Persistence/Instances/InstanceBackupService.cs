using System.IO.Compression;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Instances;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Instances;

/// <summary>
/// Zip copies of a build's worlds and settings (<c>saves/</c>, <c>config/</c>, the options files, <c>servers.dat</c>),
/// kept under the launcher's data root rather than inside the build, at most <see cref="BackupArchive.KeepPerReason"/>
/// per reason. Links are neither followed when a copy is made nor written back when one is restored.
/// </summary>
public sealed class InstanceBackupService(AppPaths paths) : IInstanceBackupService
{
    private const string WorldsFolder = "saves";

    // What a copy holds; a restore refuses any entry outside these names.
    private static readonly string[] Included =
        [WorldsFolder, "config", "options.txt", "optionsof.txt", "optionsshaders.txt", "servers.dat"];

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
            if (!List(instanceId).Any(item => BackupArchive.SamePath(item.Path, archive)))
                throw new InvalidOperationException(Loc.T("Эта копия не относится к сборке или уже удалена."));
            string root = Path.GetFullPath(directory);
            if (!InstanceRootGuard.HasOwnerMarker(root, instanceId))
                throw new InvalidOperationException(
                    Loc.T("Папка не принадлежит этой сборке — копия в неё не восстанавливается."));
            InstanceRootGuard.EnsureNoReparsePoints(root);

            using var zip = ZipFile.OpenRead(archive);
            // Every entry is checked before anything in the build changes.
            var entries = BackupArchive.Targets(zip, root, Included);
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

            BackupArchive.Extract(entries, cancellationToken);
            return worlds;
        }, cancellationToken);

    private InstanceBackup? Create(Guid instanceId, string directory, string reason, string? keep,
        CancellationToken cancellationToken)
        => BackupArchive.Create(directory, Included, GetBackupDirectory(instanceId), Tag(reason), keep, cancellationToken);

    private IReadOnlyList<InstanceBackup> List(Guid instanceId) => BackupArchive.List(GetBackupDirectory(instanceId));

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
}
