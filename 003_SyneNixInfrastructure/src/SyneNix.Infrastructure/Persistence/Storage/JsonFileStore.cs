/*
 * Stores JSON files using System.Text.Json web defaults (camelCase names, case-insensitive reads)
 * and indented output. Each write goes to a temporary file that is then moved over the target.
 * LockedAsync serializes work on one file in two layers: an in-process semaphore keyed by full
 * path, then an exclusive ".lock" file that other processes also contend for. UpdateAsync and
 * WritePreservingUnknownAsync run their read-modify-write inside that lock. ReadAsync and
 * WriteAsync take no lock themselves.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyneNix.Infrastructure.Persistence.Storage;

public static class JsonFileStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Gates is keyed case-insensitively, so "A.json" and "a.json" share one gate. Entries are
    /// never removed, leaving one semaphore per distinct path for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(15);

    public static async Task<T?> ReadAsync<T>(string filePath, CancellationToken cancellationToken)
    {
        // A missing file yields default (null for reference types) rather than an exception.
        // FileShare.Delete lets a writer's Move replace the file while it is being read.
        if (!File.Exists(filePath))
            return default;
        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken);
    }

    public static async Task WriteAsync<T>(
        string filePath,
        T value,
        CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        // The temp file sits next to the target so the Move stays on the same volume. A random
        // name plus CreateNew means two writers never share a temp file.
        var tempPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            await ReplaceAsync(tempPath, filePath, cancellationToken);
        }
        finally
        {
            // If serializing or moving fails, the temp file is removed here. After a successful
            // Move it no longer exists.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    public static Task WritePreservingUnknownAsync<T>(
        string filePath,
        T value,
        CancellationToken cancellationToken)
    {
        return LockedAsync(filePath, async () =>
        {
            // Only a JSON object can be merged, so a value that serializes to an array or
            // primitive throws before the file is touched.
            var updated = JsonSerializer.SerializeToNode(value, Options) as JsonObject
                ?? throw new InvalidOperationException("Only an object can keep unknown properties.");
            if (File.Exists(filePath))
            {
                JsonNode? existing;
                try
                {
                    await using var stream = new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    existing = await JsonNode.ParseAsync(stream, cancellationToken: cancellationToken);
                }
                catch (JsonException)
                {
                    // An unparsable existing file is treated as absent and overwritten with only
                    // the new properties.
                    existing = null;
                }

                if (existing is JsonObject root)
                {
                    foreach (var (name, node) in root)
                    {
                        // Names are matched case-insensitively. For example, existing
                        // {"theme":"dark","legacy":true} merged with {"Theme":"light"} writes
                        // {"Theme":"light","legacy":true}, with no duplicate theme.
                        if (!updated.Any(known =>
                                string.Equals(known.Key, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // DeepClone is needed because a JsonNode can belong to only one
                            // parent, and this node still belongs to root.
                            updated[name] = node?.DeepClone();
                        }
                    }
                }
            }
            await WriteAsync(filePath, updated, cancellationToken);
        }, cancellationToken);
    }

    public static async Task<TResult> LockedAsync<TResult>(
        string filePath,
        Func<Task<TResult>> action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);

        var fullPath = Path.GetFullPath(filePath);
        var gate = Gates.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
        // Taking the semaphore first makes threads in this process queue on it instead of polling
        // the lock file against each other.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // An advisory OS lock stops another launcher process from writing
            // the same file while this critical section reads and replaces it.
            await using var processLock = await AcquireProcessLockAsync(fullPath + ".lock", cancellationToken);
            return await action();
        }
        finally
        {
            gate.Release();
        }
    }

    public static Task LockedAsync(string filePath, Func<Task> action, CancellationToken cancellationToken)
        => LockedAsync(filePath, async () => { await action(); return true; }, cancellationToken);

    public static Task<T> UpdateAsync<T>(
        string filePath,
        Func<T, T> mutate,
        CancellationToken cancellationToken)
    {
        return LockedAsync(filePath, async () =>
        {
            var current = await ReadAsync<T>(filePath, cancellationToken);
            // When the file does not exist, current is default, so mutate must accept null.
            var updated = mutate(current!);
            await WriteAsync(filePath, updated, cancellationToken);
            return updated;
        }, cancellationToken);
    }

    private static async Task<FileStream> AcquireProcessLockAsync(
        string lockPath,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(lockPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        // The lock is retried with a delay that doubles from 10 ms up to 200 ms (10, 20, 40, 80,
        // 160, 200, …). Once the 15-second deadline has passed, the catch filters no longer match
        // and the open error propagates. The lock file is never deleted.
        var deadline = DateTime.UtcNow + LockTimeout;
        var delay = 10;
        while (true)
        {
            try
            {
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
            }
            catch (UnauthorizedAccessException) when (DateTime.UtcNow < deadline)
            {
            }

            await Task.Delay(delay, cancellationToken);
            delay = Math.Min(delay * 2, 200);
        }
    }

    private static async Task ReplaceAsync(
        string tempPath,
        string filePath,
        CancellationToken cancellationToken)
    {
        // A concurrent read may briefly lock the destination on Windows. The
        // previous file remains intact until Move succeeds.
        var attempt = 1;
        while (true)
        {
            try
            {
                // Up to 8 attempts are made, waiting 25, 50, … 175 ms between them (700 ms in
                // total). A failure on the eighth attempt propagates, and WriteAsync then deletes
                // the temp file.
                File.Move(tempPath, filePath, overwrite: true);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 8)
            {
                await Task.Delay(25 * attempt, cancellationToken);
                attempt++;
            }
        }
    }
}
