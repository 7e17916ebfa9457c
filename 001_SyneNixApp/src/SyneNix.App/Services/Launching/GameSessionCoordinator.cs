/*
 * Manages the launcher and console windows around one running game. AttachAsync reads settings
 * once, reports the game start to friend presence, may open the console and hide the main window,
 * then awaits the process result. After exit it reports the end to presence and publishes an error
 * notification when the exit code is nonzero or the process could not be tracked. On the UI thread
 * it then opens or closes the console, and either shuts the launcher down or restores and
 * activates the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using SyneNix.App.Services.Friends;
using SyneNix.App.Views.Windows;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Models.Notifications;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Notifications;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Updates;
using Microsoft.Extensions.Logging;

namespace SyneNix.App.Services.Launching;

/// <summary>
/// Window management around a running game: the launcher window may be hidden and the
/// console window opened at launch, and things are restored/closed on the exit code —
/// all driven by <see cref="LauncherSettings"/>.
/// </summary>
public sealed class GameSessionCoordinator
{
    private readonly ISettingsService m_settings;
    private readonly IPasteService m_paste;
    private readonly ILogger<GameSessionCoordinator> m_logger;
    /// <summary>
    /// Optional: when null, no error notification is published.
    /// </summary>
    private readonly INotificationService? m_notifications;
    /// <summary>
    /// Optional: when null, friends are not told about game start or end.
    /// </summary>
    private readonly FriendPresenceCoordinator? m_presence;

    public GameSessionCoordinator(
        ISettingsService settings,
        IPasteService paste,
        ILogger<GameSessionCoordinator> logger,
        INotificationService? notifications = null,
        FriendPresenceCoordinator? presence = null)
    {
        m_settings = settings;
        m_paste = paste;
        m_logger = logger;
        m_notifications = notifications;
        m_presence = presence;
    }

    /// <param name="title">Instance title for status pushes / console header.</param>
    /// <param name="gameExit">The launched process (exit code on completion).</param>
    /// <param name="log">The converged in-memory log; <c>null</c> when terminal mode ended at spawn.</param>
    /// <param name="server">Server address — sent to friends as "where someone is playing".</param>
    public async Task AttachAsync(string title, Task<GameProcessResult> gameExit, GameLogFeed? log, string? server = null)
    {
        // The settings are read once here, so changes made while the game runs don't affect this
        // session.
        LauncherSettings current = await m_settings.LoadAsync(CancellationToken.None);
        if (m_presence is not null)
        {
            await m_presence.GameStartedAsync(server);
        }

        // The window is captured before it is hidden so the same window is restored later; when it
        // is null, hiding and restoring are skipped.
        Window? window = MainWindow();
        GameConsoleWindow? console = null;
        if (current.ShowConsoleOnGameStart && log is not null)
        {
            console = OpenConsole(title, log);
        }
        if (current.HideLauncherOnGameStart)
        {
            window?.Hide();
        }

        // Stays null when awaiting throws one of the exceptions caught below, and null counts as a
        // crash from here on; other exception types propagate, skipping the presence end and the
        // window restore.
        GameProcessResult? result = null;
        try
        {
            result = await gameExit;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or System.IO.IOException)
        {
            m_logger.LogWarning(ex, "Game process of {Title} failed.", title);
        }
        m_logger.LogInformation(
            "Game {Title} exited with code {ExitCode} after {Elapsed}.",
            title,
            result?.ExitCode,
            result?.Elapsed);

        if (m_presence is not null)
        {
            await m_presence.GameEndedAsync();
        }
        // For example, exit code 1 publishes "Код выхода 1…", a null result publishes the
        // untracked-process text, and exit code 0 publishes nothing.
        if (m_notifications is not null && (result is null || result.ExitCode != 0))
        {
            await m_notifications.PublishAsync(new LauncherNotification(
                Guid.NewGuid(),
                LauncherNotificationKind.Error,
                Loc.F("{0}: игра завершилась с ошибкой", title),
                result is null ? Loc.T("Процесс игры не удалось отследить.") : Loc.F("Код выхода {0}. Откройте «Играть» и запустите снова; лог можно отправить из консоли.", result.ExitCode),
                DateTimeOffset.UtcNow), CancellationToken.None);
        }

        // The window and console calls are marshalled to the UI thread because this method may
        // resume on another thread after the awaits above.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            bool crashed = result is null || result.ExitCode != 0;
            // Console open at crash is the point of the settings — open it then even
            // if it was never shown at launch.
            if (crashed && current.ShowConsoleOnCrash && log is not null && console is null)
            {
                console = OpenConsole(title, log);
            }
            if (result is not null)
            {
                // The exit details are shown only when a result exists; after a tracking failure
                // there is no exit code to show.
                console?.ShowExit(result);
            }
            if (!crashed && current.HideConsoleWhenGameCloses)
            {
                console?.Close();
            }

            // The launcher shuts down only after a clean exit; the return skips restoring the
            // window.
            if (current.CloseLauncherOnGameExit && !crashed
                && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
                return;
            }

            window?.Show();
            // Leaves the minimized state first, so that Activate brings the window to the front.
            if (window is not null && window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window?.Activate();
        });
    }

    /// <summary>
    /// The console is shown without blocking, and the caller keeps the reference for the later
    /// ShowExit or Close.
    /// </summary>
    private GameConsoleWindow OpenConsole(string title, GameLogFeed log)
    {
        var consoleWindow = new GameConsoleWindow(title, log, m_paste, m_settings);
        consoleWindow.Show();
        return consoleWindow;
    }

    /// <summary>
    /// Returns null when the app is not running under a classic desktop lifetime.
    /// </summary>
    private static Window? MainWindow() =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow
            : null;
}
