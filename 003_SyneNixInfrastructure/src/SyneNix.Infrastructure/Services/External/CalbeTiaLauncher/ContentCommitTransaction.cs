/*
 * Applies a set of file copies, file removals and one record write under an instance root as a
 * single all-or-nothing step, backed by a journal folder on disk. CommitAsync first backs up every
 * target that already exists and writes the journal in the committing phase. It then copies,
 * deletes and writes the record, and finally marks the journal committed. Any failure restores the
 * backups in reverse order. RecoverPendingAsync later reads journals left behind by an interrupted
 * commit and rolls back any that are not committed. The optional fault callback is awaited at
 * named stages, which lets a caller inject failures between steps.
 */
using SyneNix.Infrastructure.Persistence.Instances;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Services.External.CalbeTiaLauncher;

public sealed class ContentCommitTransaction
{
    public const string JournalFileName = "journal.json";
    /// <summary>
    /// These phase strings are persisted in the journal file. RecoverPendingAsync rolls back any
    /// phase other than committed, so renaming them changes how journals already on disk are
    /// treated.
    /// </summary>
    private const string PhaseCommitting = "committing";
    private const string PhaseCommitted = "committed";
    private const string PhaseRollbackFailed = "rollback-failed";

    private readonly string _instanceRoot;
    private readonly string _transactionRoot;
    /// <summary>
    /// If this callback throws, CommitAsync handles it like any other failure and rolls back.
    /// </summary>
    private readonly Func<string, Task>? _fault;

    public ContentCommitTransaction(
        string instanceRoot,
        string transactionRoot,
        Func<string, Task>? fault = null)
    {
        // The trailing separator is trimmed so relative paths computed against this root come out
        // consistently.
        _instanceRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(instanceRoot));
        // The transaction folder is re-expressed relative to the instance root and then passed
        // through SafeChildPath against that root.
        _transactionRoot = InstanceRootGuard.SafeChildPath(
            _instanceRoot,
            Path.GetRelativePath(_instanceRoot, Path.GetFullPath(transactionRoot)));
        _fault = fault;
    }

    private string JournalPath
        => Path.Combine(_transactionRoot, JournalFileName);

    private string BackupRoot
        => Path.Combine(_transactionRoot, "backup");

    public async Task CommitAsync(
        IReadOnlyList<(string RelativePath, string SourcePath)> files,
        string recordRelativePath,
        Func<string, Task> writeRecord,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? removals = null)
    {
        // Cancellation is checked only here. Every later journal write passes
        // CancellationToken.None, so the token cannot interrupt them.
        cancellationToken.ThrowIfCancellationRequested();

        var journal = new Journal(
            PhaseCommitting,
            recordRelativePath,
            RecordBackup: null,
            Entries: [],
            CreatedAtUtc: DateTimeOffset.UtcNow);

        var entries = new List<JournalEntry>();
        foreach (var (relative, _) in files)
        {
            entries.Add(new JournalEntry(relative, Backup(relative)));
        }

        // Removals are deduplicated case-insensitively, and any path also listed in files is
        // dropped because the copy already replaces it. For example, removals ["a.txt", "A.TXT",
        // "b.txt"] with "b.txt" among files leaves ["a.txt"].
        var removed = (removals ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(relative => !files.Any(
                file => string.Equals(file.RelativePath, relative, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        foreach (var relative in removed)
        {
            entries.Add(new JournalEntry(relative, Backup(relative)));
        }

        journal = journal with
        {
            Entries = entries,
            RecordBackup = Backup(recordRelativePath)
        };

        // The journal reaches disk before any target is touched, so an interruption after this
        // point leaves RecoverPendingAsync a record of every entry to restore.
        await JsonFileStore.WriteAsync(JournalPath, journal, CancellationToken.None);

        try
        {
            await Fault("backed-up");
            for (var index = 0; index < files.Count; index++)
            {
                var destination = Resolve(files[index].RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(files[index].SourcePath, destination, overwrite: true);
                await Fault("file:" + index);
            }

            for (var index = 0; index < removed.Length; index++)
            {
                File.Delete(Resolve(removed[index]));
                await Fault("remove:" + index);
            }

            await Fault("before-record");
            await writeRecord(Resolve(recordRelativePath));
            await Fault("after-record");

            // The phase becomes committed before the folder is deleted. A crash during cleanup is
            // then seen by recovery as finished, and the folder is simply removed.
            await JsonFileStore.WriteAsync(
                JournalPath,
                journal with { Phase = PhaseCommitted },
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            // If rollback fails, the folder is kept and its journal is marked rollback-failed, and
            // the thrown exception carries the folder path. If rollback succeeds, the folder is
            // deleted and the original exception is rethrown.
            if (!TryRollback(journal, out var rollbackError))
            {
                await TryWriteAsync(journal with { Phase = PhaseRollbackFailed });
                throw new ContentRecoveryRequiredException(
                    _transactionRoot,
                    rollbackError!,
                    exception);
            }

            TryDeleteTransaction();
            throw;
        }

        TryDeleteTransaction();
    }

    /// <summary>
    /// Returns the subfolders whose journal could not be read or whose rollback failed. Those
    /// folders stay on disk for a later attempt.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RecoverPendingAsync(
        string instanceRoot,
        string stagingRoot)
    {
        var unrecovered = new List<string>();
        if (!Directory.Exists(stagingRoot))
        {
            return unrecovered;
        }

        InstanceRootGuard.EnsureNoReparsePoints(stagingRoot);
        foreach (var folder in Directory.EnumerateDirectories(stagingRoot))
        {
            var transaction = new ContentCommitTransaction(instanceRoot, folder);
            Journal? journal;
            try
            {
                journal = await JsonFileStore
                    .ReadAsync<Journal>(transaction.JournalPath, CancellationToken.None);
            }
            catch (Exception exception)
                when (exception is IOException or System.Text.Json.JsonException)
            {
                unrecovered.Add(folder);
                continue;
            }

            // A null journal or a committed phase needs no restore. Journals in the
            // rollback-failed phase are retried just like committing ones.
            if (journal is null || journal.Phase == PhaseCommitted)
            {
                transaction.TryDeleteTransaction();
            }
            else if (transaction.TryRollback(journal, out _))
            {
                transaction.TryDeleteTransaction();
            }
            else
            {
                unrecovered.Add(folder);
            }
        }

        return unrecovered;
    }

    /// <summary>
    /// A folder counts as pending only if it contains a journal file.
    /// </summary>
    public static bool HasPending(string stagingRoot)
        => Directory.Exists(stagingRoot)
            && Directory.EnumerateDirectories(stagingRoot)
                .Any(folder => File.Exists(Path.Combine(folder, JournalFileName)));

    /// <summary>
    /// Returns the backup path relative to the transaction root, or null when the file does not
    /// exist yet. Rollback reads null as "absent before the commit" and deletes whatever is there.
    /// </summary>
    private string? Backup(string relative)
    {
        var current = Resolve(relative);
        if (!File.Exists(current))
        {
            return null;
        }

        var backup = InstanceRootGuard.SafeChildPath(BackupRoot, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        File.Copy(current, backup, overwrite: true);
        return Path.GetRelativePath(_transactionRoot, backup);
    }

    /// <summary>
    /// The record entry is appended last and the list is then reversed, so the record is restored
    /// first, followed by removals and files in reverse order. Every entry is attempted even after
    /// one fails, and the method returns true only when none failed.
    /// </summary>
    private bool TryRollback(Journal journal, out string? error)
    {
        error = null;
        foreach (var entry in journal.Entries
            .Append(new JournalEntry(journal.RecordRelativePath, journal.RecordBackup))
            .Reverse())
        {
            try
            {
                var current = Resolve(entry.Relative);
                if (entry.Backup is not null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                    File.Copy(
                        InstanceRootGuard.SafeChildPath(_transactionRoot, entry.Backup),
                        current,
                        overwrite: true);
                }
                else if (File.Exists(current))
                {
                    File.Delete(current);
                }
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Only the first failure message is kept for the exception.
                error ??= entry.Relative + ": " + exception.Message;
            }
        }

        return error is null;
    }

    private string Resolve(string relative)
        => InstanceRootGuard.SafeChildPath(_instanceRoot, relative);

    /// <summary>
    /// Without a callback, this returns a completed task.
    /// </summary>
    private Task Fault(string stage)
        => _fault?.Invoke(stage) ?? Task.CompletedTask;

    /// <summary>
    /// Write errors are swallowed so that a failure to mark rollback-failed does not replace the
    /// recovery exception being thrown.
    /// </summary>
    private async Task TryWriteAsync(Journal journal)
    {
        try
        {
            await JsonFileStore.WriteAsync(JournalPath, journal, CancellationToken.None);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Errors are swallowed here. A leftover folder that still holds its journal is reported by
    /// HasPending and handled again by RecoverPendingAsync.
    /// </summary>
    private void TryDeleteTransaction()
    {
        try
        {
            if (Directory.Exists(_transactionRoot))
            {
                // Never delete or traverse junctions/symlinks
                // under the guarded staging root.
                InstanceRootGuard.EnsureNoReparsePoints(_transactionRoot);
                Directory.Delete(_transactionRoot, recursive: true);
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Backup paths in this record are relative to the transaction root, and a null Backup means
    /// the file did not exist when the commit began.
    /// </summary>
    private sealed record Journal(
        string Phase,
        string RecordRelativePath,
        string? RecordBackup,
        IReadOnlyList<JournalEntry> Entries,
        DateTimeOffset CreatedAtUtc);

    private sealed record JournalEntry(string Relative, string? Backup);
}

/// <summary>
/// Raised when rollback leaves some files unrestored. TransactionFolder names the folder whose
/// journal still describes the restore that remains pending.
/// </summary>
public sealed class ContentRecoveryRequiredException(
    string transactionFolder,
    string reason,
    Exception cause) :
    IOException(
        "FTL content commit could not be rolled back automatically. Close the " +
        "launcher and game, then restart so recovery can finish. Details: " + reason,
        cause)
{
    public string TransactionFolder { get; } = transactionFolder;
}
