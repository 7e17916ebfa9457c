/*
 * Runs the desktop app only while holding a single-instance lock under the app root, then stops
 * the app's host once the desktop lifetime returns.
 */
using Avalonia;
using SyneNix.App.Services;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.App;

internal static class Program {
    [STAThread]
    public static int Main(string[] args) {
        // Only a --restarted launch gets a 30-second retry window for the lock.
        TimeSpan lockRetryWindow = args.Contains("--restarted", StringComparer.Ordinal)
            ? TimeSpan.FromSeconds(30)
            : TimeSpan.Zero;
        using SingleInstance? instance = SingleInstance.TryAcquire(new AppPaths().Root, lockRetryWindow);
        if (instance is null) {
            return 0;
        }

        try {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        } finally {
            // This runs even when startup throws, so the host is still stopped.
            if (Avalonia.Application.Current is App app) {
                app.StopHostAfterDesktopExit();
            }
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
