namespace SyneNix.Core.Services.Instances;

/// <summary>
/// CreateAsync still returns an InstanceBackup even when skipIfNewerThan stops a new one from being
/// made.
/// </summary>
public interface IInstanceBackupService
{
    /// <summary>Папка бэкапов профиля — <c>.velvatra/instances/&lt;id&gt;/backups/</c>.</summary>
    string GetBackupDirectory(Guid instanceId);

    /// <summary>
    /// Cheap at-launch snapshot.
    /// <paramref name="skipIfNewerThan"/> — новый бэкап не создаётся, если последний моложе этого порога.
    /// </summary>
    Task<InstanceBackup> CreateAsync(
        Guid instanceId,
        string directory,
        string reason,
        TimeSpan? skipIfNewerThan,
        CancellationToken cancellationToken);

    /// <summary>Доступные бэкапы, свежие первыми.</summary>
    Task<IReadOnlyList<InstanceBackup>> ListAsync(Guid instanceId, CancellationToken cancellationToken);

    /// <summary>
    /// Restores a backup taken from ListAsync into the directory the caller gives.
    /// </summary>
    Task<IReadOnlyList<string>> RestoreAsync(
        Guid instanceId,
        string directory,
        InstanceBackup backup,
        CancellationToken cancellationToken);
}
