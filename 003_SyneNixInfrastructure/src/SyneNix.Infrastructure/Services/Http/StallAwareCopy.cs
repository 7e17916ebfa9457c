namespace SyneNix.Infrastructure.Services.Http;

/// <summary>
/// Copies a download stream to a file, reporting the bytes copied so far, and gives up with an
/// <see cref="IOException"/> when no data arrives for longer than the stall timeout.
/// </summary>
public static class StallAwareCopy
{
    private const int BufferSize = 81920;

    public static async Task CopyAsync(
        Stream input,
        Stream output,
        CancellationToken cancellationToken,
        TimeSpan? stallTimeout = null,
        Action<long>? progressBytes = null)
    {
        byte[] buffer = new byte[BufferSize];
        long copied = 0;
        while (true)
        {
            int read;
            // A fresh timer for each read measures silence between chunks, not the length of the
            // whole download.
            if (stallTimeout is { } stall)
            {
                using CancellationTokenSource watch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                watch.CancelAfter(stall);
                try
                {
                    read = await input.ReadAsync(buffer, watch.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new IOException($"The download stalled: no data for {stall.TotalSeconds:0} s.");
                }
            }
            else
            {
                read = await input.ReadAsync(buffer, cancellationToken);
            }

            if (read == 0)
            {
                return;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
            // Progress reports the running total, after the bytes have been written.
            progressBytes?.Invoke(copied);
        }
    }
}
