/*
 * Stops and then disposes the host on a worker task, and waits at most the timeout for it. Returns
 * true if cleanup finished in time and false if it did not.
 */
using Microsoft.Extensions.Hosting;

namespace SyneNix.App.Services;

public static class DesktopHostShutdown
{
    public static async Task<bool> StopAsync(IHost host, TimeSpan timeout)
    {
        var cleanup = Task.Run(async () =>
        {
            try { await host.StopAsync(timeout).ConfigureAwait(false); }
            finally { if (host is IAsyncDisposable disposable) await disposable.DisposeAsync().ConfigureAwait(false); else host.Dispose(); }
        });
        try { await cleanup.WaitAsync(timeout).ConfigureAwait(false); return true; }
        catch (TimeoutException) { _ = cleanup.ContinueWith(static task => task.Exception, TaskContinuationOptions.OnlyOnFaulted); return false; }
    }
}
