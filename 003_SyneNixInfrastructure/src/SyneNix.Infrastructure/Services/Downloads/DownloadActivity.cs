using System.Security.Cryptography;
using System.Text;
using SyneNix.Core.Models.Downloads;
using SyneNix.Core.Services.Downloads;

namespace SyneNix.Infrastructure.Services.Downloads;

/// <summary>
/// One long operation (preparing a build, downloading a server) shown as a row in the downloads list.
/// The same key always maps to the same row, so a new run replaces the previous one.
/// </summary>
public sealed class DownloadActivity
{
    private readonly IDownloadQueueService? _downloads;
    private readonly Guid _id;
    private readonly string _title;
    private readonly string _subtitle;
    private readonly string _directory;
    private readonly long _sizeBytes;
    private readonly object _sync = new();
    private Task _pending = Task.CompletedTask;
    private double _progress;

    public DownloadActivity(IDownloadQueueService? downloads, string key, string title, string subtitle, string directory, long sizeBytes = 0)
    {
        _downloads = downloads;
        // The id is the first 16 bytes of SHA-256 over the key, so one key always maps to the same
        // row across runs.
        _id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16));
        _title = title;
        _subtitle = subtitle;
        _directory = directory;
        _sizeBytes = sizeBytes;
    }

    /// <summary>Progress from 0 to 1; the message, when given, stands in for the subtitle while the step runs.</summary>
    public void Report(double progress, string? message = null, DownloadState state = DownloadState.Running)
    {
        _progress = Math.Clamp(progress, 0, 1);
        // Fire-and-forget: the caller does not wait for the write.
        _ = Enqueue(Item(state, string.IsNullOrWhiteSpace(message) ? _subtitle : message, null));
    }

    public Task CompleteAsync()
    {
        _progress = 1;
        return Enqueue(Item(DownloadState.Completed, _subtitle, null));
    }

    public Task FailAsync(string message) => Enqueue(Item(DownloadState.Failed, _subtitle, message));

    private DownloadItem Item(DownloadState state, string source, string? error) =>
        new(_id, _title, source, _directory, _sizeBytes, _progress, state, error);

    // Updates are written one after another so a late progress report never overwrites the final state.
    private Task Enqueue(DownloadItem item)
    {
        // Without a queue service, every report is dropped.
        if (_downloads is null)
        {
            return Task.CompletedTask;
        }

        lock (_sync)
        {
            // Under the lock, each write chains after the previous one, so writes land in call
            // order.
            _pending = WriteAfterAsync(_pending, item);
            return _pending;
        }
    }

    private async Task WriteAfterAsync(Task previous, DownloadItem item)
    {
        await previous;
        try
        {
            await _downloads!.UpsertAsync(item, CancellationToken.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The downloads list is a display: a failed write must not fail the operation it shows.
        }
    }
}
