/*
 * Shows a game's output log in a window, starting from the feed's snapshot and appending each line
 * the feed reports afterwards. The text lives in one StringBuilder shared by the feed's callback
 * and the UI thread, guarded by a lock on that builder, and a flag merges bursts of lines into one
 * UI refresh. Copy and upload both send the whole text through SupportRedactor first. Upload also
 * asks for confirmation through a DialogService, whose current dialog is mirrored into an overlay
 * layer. ShowExit sets the status line once the owner has the process result.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SyneNix.App.Services.Dialogs;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Launching;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Settings;
using SyneNix.Core.Services.Updates;
using SyneNix.Infrastructure.Diagnostics;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SyneNix.App.Views.Windows;

/// <summary>
/// Console that keeps streaming process output and publishes a user-confirmed,
/// redacted log instead of asking for manual paste.
/// </summary>
public partial class GameConsoleWindow : Window
{
    private readonly GameLogFeed _feed;
    private readonly DialogService _dialogs = new();
    private readonly IPasteService? _paste;
    private readonly ISettingsService? _settings;
    /// <summary>
    /// Holds all formatted log text and is also the lock object for both appends and reads.
    /// </summary>
    private readonly StringBuilder _text = new();
    /// <summary>
    /// True while a UI refresh is posted but has not yet run, and only touched under the _text
    /// lock.
    /// </summary>
    private bool _flushQueued;

    public GameConsoleWindow()
    {
        InitializeComponent();
    }

    public GameConsoleWindow(string title, GameLogFeed feed, IPasteService? paste, ISettingsService? settings)
        : this()
    {
        _feed = feed;
        _paste = paste;
        _settings = settings;
        Title = Loc.F("Консоль — {0}", title);
        ConsoleTitle.Text = title;
        foreach (LaunchLogLine line in feed.Snapshot())
        {
            _text.AppendLine(Format(line));
        }

        ConsoleText.Text = _text.ToString();
        feed.LineAdded += OnLineAdded;
        _dialogs.PropertyChanged += (_, _) =>
        {
            ConsoleDialog.DataContext = _dialogs.Current;
            DialogLayer.IsVisible = _dialogs.Current is not null;
        };
        CopyLogButton.Click += OnCopyClick;
        UploadLogButton.Click += OnUploadClick;
        // Detaches from the feed on close, so later lines no longer update this window's controls.
        Closed += (_, _) => feed.LineAdded -= OnLineAdded;
    }

    public void ShowExit(GameProcessResult result)
    {
        ConsoleStatus.Text = result.ExitCode == 0
            ? Loc.T("Игра закрыта.")
            : Loc.F("Игра завершилась с ошибкой (код {0}). Отправьте лог, чтобы получить помощь.", result.ExitCode);
    }

    private void OnLineAdded(LaunchLogLine line)
    {
        lock (_text)
        {
            _text.AppendLine(Format(line));
            // Only the first line after a refresh posts to the dispatcher, while later lines just
            // append. For example, three lines arriving before the posted callback runs give one
            // Post and one text update.
            if (_flushQueued)
            {
                return;
            }

            _flushQueued = true;
        }

        Dispatcher.UIThread.Post(() =>
        {
            lock (_text)
            {
                // The flag is cleared inside the same lock as the read, so a line appended after
                // this read queues a fresh refresh instead of being lost.
                _flushQueued = false;
                ConsoleText.Text = _text.ToString();
            }
            // Moving the caret to the end keeps the newest output in view.
            ConsoleText.CaretIndex = ConsoleText.Text?.Length ?? 0;
        }, DispatcherPriority.Background);
    }

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        if (Clipboard is not null)
        {
            await Clipboard.SetTextAsync(SupportRedactor.Redact(LogText()));
        }
        ConsoleStatus.Text = Loc.T("Лог скопирован (токены, почта и имя пользователя Windows убраны).");
    }

    private async void OnUploadClick(object? sender, RoutedEventArgs e)
    {
        // Without a paste service or settings the button does nothing.
        if (_paste is null || _settings is null)
        {
            return;
        }
        LauncherSettings settings = await _settings.LoadAsync(CancellationToken.None);
        bool confirm = await _dialogs.ConfirmAsync(
            Loc.T("Отправить лог в интернет?"),
            Loc.F("Лог будет опубликован на {0} и доступен по ссылке всем, у кого она есть. Токены, адреса почты и имя пользователя Windows будут убраны.", PasteServiceName(settings.PasteService)),
            confirmText: Loc.T("Опубликовать лог"));
        if (!confirm)
        {
            return;
        }

        // Disabling the button stops a second upload from starting, and the finally block
        // re-enables it after success or a caught failure.
        UploadLogButton.IsEnabled = false;
        ConsoleStatus.Text = Loc.T("Отправляем лог…");
        try
        {
            string payload = SupportRedactor.Redact(LogText());
            // The window title names the paste, with a fixed fallback when it is null.
            string url = await _paste.UploadAsync(
                PasteServiceName(settings.PasteService),
                Title ?? "Minecraft log",
                payload,
                Optional(settings.PasteApiToken),
                CancellationToken.None);
            if (Clipboard is not null)
            {
                await Clipboard.SetTextAsync(url);
            }
            ConsoleStatus.Text = Loc.F("Лог отправлен, ссылка скопирована: {0}", url);
        }
        catch (Exception ex) when (ex is HttpRequestException or NotSupportedException or InvalidOperationException or TaskCanceledException)
        {
            ConsoleStatus.Text = Loc.T("Не удалось отправить лог: ") + ex.Message;
        }
        finally
        {
            UploadLogButton.IsEnabled = true;
        }
    }

    private string LogText()
    {
        lock (_text)
        {
            return _text.ToString();
        }
    }

    /// <summary>
    /// Any value not listed here maps to "mclogs".
    /// </summary>
    public static string PasteServiceName(LauncherPasteService service)
    {
        return service switch
        {
            LauncherPasteService.ZeroXZero => "0x0",
            LauncherPasteService.PasteGg => "paste.gg",
            LauncherPasteService.Hastebin => "hastebin",
            _ => "mclogs"
        };
    }

    private static string? Optional(string? value)
    {
        // Blank tokens and that exact marker string both become null, so the upload gets no token.
        return string.IsNullOrWhiteSpace(value) || value == "__stored_in_secret_store__" ? null : value;
    }

    private static string Format(LaunchLogLine line)
    {
        // Lines already starting with '[' are kept as they are. Others get a local-time prefix,
        // e.g. "Loading" becomes "[14:03:07] Loading".
        return line.Text.StartsWith('[') ? line.Text : $"[{line.TimestampUtc.ToLocalTime():HH:mm:ss}] {line.Text}";
    }
}
