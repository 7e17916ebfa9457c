using System.ComponentModel;
using System.Diagnostics;
using SyneNix.Core.Services.Launching;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Launching;

/// <summary>
/// File-backed registry of games started by the launcher. Recovery probes each recorded process independently and drops
/// dead records; a live process gets a watcher that drops its own record when it exits, so a game running with the
/// launcher open never lingers in what Recover hands back after a restart.
/// </summary>
public sealed class RunningGameRegistry(AppPaths paths, IProcessProbe? probe = null) : IRunningGameRegistry
{
    /// <summary>
    /// The registry is one JSON file directly under AppPaths.Root.
    /// </summary>
    private string FilePath => Path.Combine(paths.Root, "running-games.json");

    /// <summary>
    /// How precisely the OS must report the current process's start time for the process instance to be considered unchanged.
    /// </summary>
    public static readonly TimeSpan StartTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Most process records kept on disk; the oldest records are dropped beyond this count.
    /// </summary>
    public const int MaxRecords = 32;

    /// <summary>
    /// The probe decides liveness and exit-waiting. Without an injected probe, the OS process API
    /// is used.
    /// </summary>
    private readonly IProcessProbe _probe = probe ?? new SystemProcessProbe();

    public Task AddAsync(Guid instanceId, int processId, DateTimeOffset processStartedUtc, CancellationToken cancellationToken)
        => SafeUpdateAsync(records =>
        {
            // PID が再利用されると1 pid = 1 instanceが崩れ、Recovery に別ゲーのレコードを食わせてしまう。
            records.RemoveAll(record => record.ProcessId == processId);
            // Appending keeps the list oldest-first, which the trim below relies on.
            records.Add(new Record(instanceId, processId, processStartedUtc));
            if (records.Count > MaxRecords)
            {
                // This removes from the front, that is, the earliest added. With 33 records,
                // RemoveRange(0, 1) drops the first one.
                records.RemoveRange(0, records.Count - MaxRecords);
            }
        }, cancellationToken);

    /// <summary>
    /// Both instance and PID must match. A watcher for an older record therefore never removes a
    /// newer record that another instance wrote for the same PID.
    /// </summary>
    public Task RemoveAsync(Guid instanceId, int processId, CancellationToken cancellationToken)
        => SafeUpdateAsync(records => records.RemoveAll(record =>
            record.InstanceId == instanceId && record.ProcessId == processId), cancellationToken);

    public async Task<IReadOnlyList<RecoveredGame>> RecoverAsync(CancellationToken cancellationToken)
    {
        // Filled inside the update callback, so it holds exactly the records left on disk after
        // dead ones are dropped.
        var alive = new List<Record>();
        await SafeUpdateAsync(records =>
        {
            // Identity is checked individually, not from a single process snapshot: a snapshot invalidated
            // between being taken and being checked (process exited, new one took its PID) must not take
            // down a still-running game record that the snapshot simply never saw.
            records.RemoveAll(record => !IsAlive(record));
            alive.AddRange(records);
        }, cancellationToken);

        // Each recovered game gets its own watcher task, started here, which removes its record
        // when the process exits.
        return alive
            .Select(record => new RecoveredGame(record.InstanceId, record.ProcessId, WaitAndForgetAsync(record), record.StartedUtc))
            .ToList();
    }

    /// <summary>
    /// File-backed registry の記録は「生きているインスタンス」を指している。
    /// プロセス番号だけでは OS 再利用で別インスタンス記録になり、回収が偽陽性化する。
    /// 開始時刻まで同一でなければ、この記録は死んだものとして捨てる。
    /// </summary>
    private bool IsAlive(Record record)
    {
        // A non-positive PID cannot name a live process, so it is dropped without probing.
        if (record.ProcessId <= 0)
        {
            return false;
        }

        var startedUtc = _probe.StartedUtc(record.ProcessId);
        // Duration makes the tolerance symmetric. For a record of 12:00:00, a reported 12:00:01.5
        // or 11:59:58.5 counts as alive; 12:00:03 counts as a different process.
        return startedUtc is not null && (startedUtc.Value - record.StartedUtc).Duration() <= StartTolerance;
    }

    /// <summary>
    /// Waits for the recorded process to exit and then drops exactly the record this process wrote.
    /// </summary>
    private async Task WaitAndForgetAsync(Record record)
    {
        try
        {
            // CancellationToken.None keeps the watcher running until exit, independent of the
            // token passed to RecoverAsync.
            await _probe.WaitForExitAsync(record.ProcessId, CancellationToken.None);
        }
        // The process may exit in the instant between the liveness check and the wait: nothing left to watch, the record is removed below either way.
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or ArgumentException)
        {
        }

        // Removal runs whether the wait completed or threw.
        await RemoveAsync(record.InstanceId, record.ProcessId, CancellationToken.None);
    }

    private async Task SafeUpdateAsync(Action<List<Record>> mutate, CancellationToken cancellationToken)
    {
        try
        {
            await JsonFileStore.UpdateAsync<List<Record>>(FilePath, current =>
            {
                // Null entries read from the file are skipped.
                var records = (current ?? []).Where(record => record != null).ToList();
                mutate(records);
                return records;
            }, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A corrupt file has no recoverable records; delete it so the next update starts fresh.
            if (ex is System.Text.Json.JsonException)
            {
                // IO and access failures are swallowed without deleting anything. Callers never
                // see an error, and the change is not persisted.
                TryDelete();
            }
        }
    }

    private void TryDelete()
    {
        try { File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record Record(Guid InstanceId, int ProcessId, DateTimeOffset StartedUtc);

    /// <summary>
    /// Production OS probe. Inspecting another process can fail if it has just exited, belongs
    /// to another session (admin game vs. non-admin launcher) or the API itself fails; all of
    /// those mean "the recorded game is gone" and the record is then dropped.
    /// </summary>
    private sealed class SystemProcessProbe : IProcessProbe
    {
        public DateTimeOffset? StartedUtc(int processId)
        {
            try
            {
                // This throws ArgumentException when no process has this id. The catch below maps
                // it to null.
                using var process = Process.GetProcessById(processId);
                // The local start time is converted to UTC with a zero offset so it compares
                // directly with the recorded value.
                return process.HasExited
                    ? null
                    : new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                or Win32Exception or NotSupportedException)
            {
                return null;
            }
        }

        public async Task WaitForExitAsync(int processId, CancellationToken cancellationToken)
        {
            // An already-exited process makes this throw. WaitAndForgetAsync catches that and
            // still removes the record.
            using var process = Process.GetProcessById(processId);
            await process.WaitForExitAsync(cancellationToken);
        }
    }
}
