/*
 * Keeps one running copy per data root by holding a named local mutex built from a hash of the
 * root. On Windows, a named auto-reset event lets a second launch tell the first to restore and
 * focus its main window. A launch that cannot take the mutex signals the event and gets null.
 * Dispose unregisters the wait, then releases the mutex.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace SyneNix.App.Services;

internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle? _show;
    private readonly RegisteredWaitHandle? _wait;
    public const string RestartArgument = "--restarted";

    private SingleInstance(Mutex mutex, EventWaitHandle? show)
    {
        _mutex = mutex;
        _show = show;
        // The wait has no timeout and re-arms after each signal. Each signal posts BringToFront to
        // the UI thread, because windows must be touched there.
        if (show is not null) _wait = ThreadPool.RegisterWaitForSingleObject(show, (_, _) => Dispatcher.UIThread.Post(BringToFront), null, -1, false);
    }

    public static SingleInstance? TryAcquire(string dataRoot, TimeSpan wait)
    {
        // Upper-casing the root before hashing lets roots that differ only in case share one
        // mutex. Only the first 16 hex characters go into the name.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataRoot.ToUpperInvariant())))[..16];
        var mutex = new Mutex(false, @"Local\SyneNix-" + digest);
        bool acquired;
        try { acquired = mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { acquired = true; }
        var show = OperatingSystem.IsWindows() ? new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SyneNix-" + digest + "-show") : null;
        if (acquired) return new SingleInstance(mutex, show);
        show?.Set();
        show?.Dispose();
        mutex.Dispose();
        return null;
    }

    private static void BringToFront()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }) return;
        if (window.WindowState == Avalonia.Controls.WindowState.Minimized) window.WindowState = Avalonia.Controls.WindowState.Normal;
        window.Show();
        window.Activate();
    }

    public void Dispose()
    {
        _wait?.Unregister(null);
        _show?.Dispose();
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }
}
