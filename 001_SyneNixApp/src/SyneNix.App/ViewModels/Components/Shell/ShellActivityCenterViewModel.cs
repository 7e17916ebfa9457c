/*
 * Backs the shell's activity panel, which shows either the download queue or the notification
 * list, chosen by ActivePanel and shown or hidden by IsOpen. The constructor loads both lists once
 * from their optional services, then reloads a list from scratch on every Changed event that
 * service raises, posting the work to the UI thread. The two item view models below turn stored
 * download and notification models into display rows. Collection-change and generated property
 * hooks re-raise notifications for the derived flags, so empty-state views, counters and the clear
 * command stay current.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.App.Services.Dialogs;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;
using SyneNix.Core.Services.Downloads;
using SyneNix.App.Services.Sidebar;
using SyneNix.Core.Services.Notifications;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;

namespace SyneNix.App.ViewModels.Components.Shell;

public partial class ShellActivityCenterViewModel : ViewModelBase
{
    /// <summary>
    /// Every service is optional: when one is null, its list is never loaded from a service and the
    /// matching commands act only on the local collections.
    /// </summary>
    private readonly IDownloadQueueService? _downloadQueueService;
    private readonly INotificationService? _notifications;
    private readonly ISidebarNavigationService? _pages;
    /// <summary>
    /// Holds 0 when no quiet refresh is waiting on the dispatcher and 1 when one is already posted.
    /// It is read and written only through Interlocked.
    /// </summary>
    private int _downloadsRefreshPending;
    private readonly IDialogService? _dialogs;

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    public ObservableCollection<DownloadActivityItemViewModel> Downloads { get; } = [];
    public ObservableCollection<NotificationActivityItemViewModel> Notifications { get; } = [];

    [ObservableProperty]
    public partial ShellActivityPanelKind ActivePanel { get; private set; } = ShellActivityPanelKind.Downloads;

    [ObservableProperty]
    public partial bool IsLoadingDownloads { get; private set; }

    [ObservableProperty]
    public partial string DownloadsErrorMessage { get; private set; } = string.Empty;

    public bool ShowDownloads => ActivePanel == ShellActivityPanelKind.Downloads;
    public bool ShowNotifications => ActivePanel == ShellActivityPanelKind.Notifications;
    public string Title => ShowDownloads ? Loc.T("Загрузки") : Loc.T("Уведомления");
    public bool HasDownloads => Downloads.Count > 0;
    public bool HasNotifications => Notifications.Count > 0;
    public bool HasDownloadsError => !string.IsNullOrWhiteSpace(DownloadsErrorMessage);
    /// <summary>
    /// The empty state appears only when nothing is loading, there is no error and the list is
    /// empty, so a failed refresh shows the error text instead.
    /// </summary>
    public bool ShowDownloadsEmpty => !IsLoadingDownloads && !HasDownloads && !HasDownloadsError;
    public bool ShowNotificationsEmpty => !HasNotifications;
    /// <summary>
    /// Also gates ClearCompletedCommand through CanExecute, so the command is enabled only while at
    /// least one item is finished or failed.
    /// </summary>
    public bool HasCompletedDownloads => Downloads.Any(item => item.IsCompleted || item.IsFailed);
    public int ActiveDownloadCount => Downloads.Count(item => item.IsActive);
    public int UnreadNotificationCount => Notifications.Count(item => item.IsUnread);

    public ShellActivityCenterViewModel(IDownloadQueueService? downloadQueueService = null, INotificationService? notifications = null, ISidebarNavigationService? pages = null, IDialogService? dialogs = null)
    {
        _dialogs = dialogs;
        _downloadQueueService = downloadQueueService;
        _notifications = notifications;
        _pages = pages;
        // The handlers are attached before the first load so that the initial items also raise the
        // derived-flag notifications.
        Downloads.CollectionChanged += OnDownloadsChanged;
        Notifications.CollectionChanged += OnNotificationsChanged;

        // Статус загрузок обновляем тихо, без спиннера; повторные события схлопываются в одно обновление.
        if (_downloadQueueService is not null)
        {
            void ScheduleDownloadsRefresh()
            {
                // Exchange returns the previous value. A 1 means a refresh is already queued, so
                // this event is dropped. For example, three Changed events that arrive before the
                // dispatcher runs post a single refresh.
                if (Interlocked.Exchange(ref _downloadsRefreshPending, 1) == 1)
                {
                    return;
                }

                Dispatcher.UIThread.Post(async () =>
                {
                    // The flag is cleared before the refresh awaits, so a Changed event that
                    // arrives mid-refresh posts another one and a late change is not missed.
                    Interlocked.Exchange(ref _downloadsRefreshPending, 0);
                    // Nothing awaits the posted lambda, so a cancellation from the service is
                    // swallowed here. Other failures are already turned into
                    // DownloadsErrorMessage.
                    try { await RefreshDownloadsAsync(CancellationToken.None, quiet: true); }
                    catch (OperationCanceledException) { }
                }, DispatcherPriority.Background);
            }
            _downloadQueueService.Changed += (_, _) => ScheduleDownloadsRefresh();
            // The first load is started without being awaited. Any failure shows up in
            // DownloadsErrorMessage rather than in the constructor.
            _ = RefreshDownloadsAsync(default, quiet: true);
        }

        if (_notifications is not null)
        {
            // Событие может прийти не из UI-потока — перестраиваем строки в нём.
            _notifications.Changed += (_, _) => Dispatcher.UIThread.Post(() => _ = ReloadNotificationsAsync());
            _ = ReloadNotificationsAsync();
        }
    }

    private async Task ReloadNotificationsAsync()
    {
        if (_notifications is null)
        {
            return;
        }

        IReadOnlyList<global::SyneNix.Core.Models.Notifications.LauncherNotification> all =
            await _notifications.GetAllAsync(CancellationToken.None);
        // The list is cleared only after the fetch completes, so old rows stay visible while it
        // runs. Rebuilding takes unread state from the stored IsRead and drops rows added through
        // AddNotification.
        Notifications.Clear();
        foreach (global::SyneNix.Core.Models.Notifications.LauncherNotification item in all)
        {
            // Each row gets this method as its callback so that pressing its action can close the
            // panel and navigate.
            Notifications.Add(new NotificationActivityItemViewModel(item, OpenNotificationActionAsync));
        }
    }

    private async Task OpenNotificationActionAsync(string route)
    {
        // The panel closes before navigation starts, even when no navigation service is present.
        ClosePanel();
        if (_pages is not null)
        {
            await _pages.NavigateAsync(route);
        }
    }

    [RelayCommand]
    private void Close() => ClosePanel();

    /// <summary>
    /// The public command runs a visible refresh with the loading spinner. Event-driven refreshes
    /// use the quiet overload.
    /// </summary>
    [RelayCommand]
    public Task RefreshDownloadsAsync(CancellationToken cancellationToken = default)
        => RefreshDownloadsAsync(cancellationToken, quiet: false);

    private async Task RefreshDownloadsAsync(CancellationToken cancellationToken, bool quiet)
    {
        if (_downloadQueueService is null)
        {
            return;
        }

        // The spinner is raised only for non-quiet refreshes. The old error is cleared first so
        // that a previous failure disappears once a new attempt starts.
        IsLoadingDownloads = !quiet;
        DownloadsErrorMessage = string.Empty;
        try
        {
            IReadOnlyList<global::SyneNix.Core.Models.Downloads.DownloadItem> items = await _downloadQueueService.GetItemsAsync(cancellationToken);
            // Each Clear and Add raises CollectionChanged, which re-raises HasDownloads,
            // ActiveDownloadCount and the other derived values.
            Downloads.Clear();
            foreach (global::SyneNix.Core.Models.Downloads.DownloadItem item in items)
            {
                Downloads.Add(new DownloadActivityItemViewModel(item));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of being shown as a download error.
            throw;
        }
        catch
        {
            // If the fetch itself fails, the previously shown items remain under the error
            // message.
            DownloadsErrorMessage = Loc.T("Не удалось обновить список загрузок. Проверьте соединение и попробуйте ещё раз.");
        }
        finally
        {
            // The spinner is reset on every path, including cancellation.
            IsLoadingDownloads = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasCompletedDownloads))]
    private async Task ClearCompletedAsync(CancellationToken cancellationToken)
    {
        if (_downloadQueueService is not null)
        {
            // With a service, the service clears its finished items and a visible refresh then
            // reloads the list from it.
            await _downloadQueueService.ClearCompletedAsync(cancellationToken);
            await RefreshDownloadsAsync(cancellationToken);
            return;
        }

        // The loop walks backwards so that RemoveAt never shifts an unvisited item. Going forward
        // over two adjacent finished items at indexes 0 and 1 would skip the second one.
        for (int i = Downloads.Count - 1; i >= 0; i--)
        {
            if (Downloads[i].IsCompleted || Downloads[i].IsFailed)
            {
                Downloads.RemoveAt(i);
            }
        }
    }

    [RelayCommand]
    private async Task ClearNotificationsAsync()
    {
        // An empty list returns before any confirmation dialog is shown.
        if (Notifications.Count == 0)
        {
            return;
        }

        // Without a dialog service the clear goes ahead unconfirmed. A declined confirmation
        // leaves both the local list and the service untouched.
        if (_dialogs is not null
            && !await _dialogs.ConfirmAsync(
                Loc.T("Удалить все уведомления?"),
                Loc.F("Будет удалено уведомлений: {0}. Вернуть их нельзя; заявки в друзья и сообщения останутся в «Друзья».", Notifications.Count),
                Loc.T("Удалить")))
        {
            return;
        }

        // The local rows are cleared first, so the panel empties even before the service call
        // completes.
        Notifications.Clear();
        if (_notifications is not null)
        {
            await _notifications.ClearAsync(CancellationToken.None);
        }
    }

    private void OnDownloadsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs eventArgs)
    {
        OnPropertyChanged(nameof(HasDownloads));
        OnPropertyChanged(nameof(ShowDownloadsEmpty));
        OnPropertyChanged(nameof(HasCompletedDownloads));
        OnPropertyChanged(nameof(ActiveDownloadCount));
        // Tells bindings to re-query HasCompletedDownloads as the command's CanExecute.
        ClearCompletedCommand.NotifyCanExecuteChanged();
    }

    private void OnNotificationsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs eventArgs)
    {
        OnPropertyChanged(nameof(HasNotifications));
        OnPropertyChanged(nameof(ShowNotificationsEmpty));
        OnPropertyChanged(nameof(UnreadNotificationCount));
    }

    /// <summary>
    /// Hook called by the generated ActivePanel setter. The visibility flags and the title all
    /// derive from the active panel.
    /// </summary>
    partial void OnActivePanelChanged(ShellActivityPanelKind value)
    {
        OnPropertyChanged(nameof(ShowDownloads));
        OnPropertyChanged(nameof(ShowNotifications));
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// ShowDownloadsEmpty depends on the loading state, so it must be re-raised whenever that state
    /// changes.
    /// </summary>
    partial void OnIsLoadingDownloadsChanged(bool value) => OnPropertyChanged(nameof(ShowDownloadsEmpty));
    partial void OnDownloadsErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasDownloadsError));
        OnPropertyChanged(nameof(ShowDownloadsEmpty));
    }

    /// <summary>
    /// Switches to downloads, opens the panel and returns a visible refresh that can fault with
    /// OperationCanceledException.
    /// </summary>
    public Task OpenDownloadsAsync(CancellationToken cancellationToken = default)
    {
        ActivePanel = ShellActivityPanelKind.Downloads;
        IsOpen = true;
        return RefreshDownloadsAsync(cancellationToken);
    }

    public Task OpenNotificationsAsync(CancellationToken cancellationToken = default)
    {
        // The check runs before any state change, so a cancelled call leaves the panel closed and
        // notifications unread.
        cancellationToken.ThrowIfCancellationRequested();
        ActivePanel = ShellActivityPanelKind.Notifications;
        IsOpen = true;
        // Rows are marked read locally right away, ahead of the service call.
        foreach (NotificationActivityItemViewModel item in Notifications)
        {
            item.IsUnread = false;
        }
        // Changing IsUnread on a row raises no CollectionChanged, so the unread count has to be
        // re-raised here.
        OnPropertyChanged(nameof(UnreadNotificationCount));
        // With no notification service the task completes at once.
        return _notifications?.MarkAllReadAsync(cancellationToken) ?? Task.CompletedTask;
    }

    public void AddNotification(NotificationActivityItemViewModel notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        // New rows go to the top. Because the list only exists locally, the next reload replaces
        // it.
        Notifications.Insert(0, notification);
    }

    public void ClosePanel() => IsOpen = false;
}

/// <summary>
/// Immutable snapshot of one download. Every refresh builds new instances instead of updating old
/// ones.
/// </summary>
public sealed class DownloadActivityItemViewModel
{
    public DownloadActivityItemViewModel(global::SyneNix.Core.Models.Downloads.DownloadItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Id = item.Id;
        // Сохранённые заголовки переводим на текущий язык по известным шаблонам.
        Title = Loc.Relocalize(
            Loc.Relocalize(
                Loc.Relocalize(item.Title, "Сборка «{0}»"),
                "Сервер «{0}»"),
            "Обновление лаунчера {0}");
        Source = item.Source;
        // Progress is a fraction that is scaled to a percentage and clamped. For example, 0.456
        // becomes 45.6, and 1.2 becomes 100.
        ProgressPercent = Math.Clamp(item.Progress * 100d, 0, 100);
        SizeText = FormatSize(item.SizeBytes);
        State = item.State;
        // Ошибки (в том числе подтянутые из прежней сессии) могли быть сохранены без
        // перевода — приводим к текущей локали при отображении.
        ErrorMessage = Loc.Retranslate(item.ErrorMessage ?? string.Empty);
    }

    public Guid Id { get; }
    public string Title { get; }
    public string Source { get; }
    public double ProgressPercent { get; }
    /// <summary>
    /// Math.Round rounds midpoints to even: 45.6 gives 46%, but 44.5 gives 44%.
    /// </summary>
    public string ProgressText => $"{Math.Round(ProgressPercent):0}%";
    public string SizeText { get; }
    public global::SyneNix.Core.Models.Downloads.DownloadState State { get; }
    public string ErrorMessage { get; }
    public bool IsCompleted => State == global::SyneNix.Core.Models.Downloads.DownloadState.Completed;
    public bool IsFailed => State == global::SyneNix.Core.Models.Downloads.DownloadState.Failed;
    /// <summary>
    /// Paused counts as showing progress but not as active, while Queued counts as active without a
    /// progress bar.
    /// </summary>
    public bool IsActive => State is global::SyneNix.Core.Models.Downloads.DownloadState.Queued or global::SyneNix.Core.Models.Downloads.DownloadState.Running or global::SyneNix.Core.Models.Downloads.DownloadState.Verifying;
    public bool ShowProgress => State is global::SyneNix.Core.Models.Downloads.DownloadState.Running or global::SyneNix.Core.Models.Downloads.DownloadState.Verifying or global::SyneNix.Core.Models.Downloads.DownloadState.Paused;
    public bool IsIndeterminate => State == global::SyneNix.Core.Models.Downloads.DownloadState.Verifying;
    /// <summary>
    /// Any state not listed falls through to the generic waiting text.
    /// </summary>
    public string StatusText => State switch
    {
        global::SyneNix.Core.Models.Downloads.DownloadState.Queued => Loc.T("В очереди"),
        global::SyneNix.Core.Models.Downloads.DownloadState.Running => Loc.F("Загружается · {0}", ProgressText),
        global::SyneNix.Core.Models.Downloads.DownloadState.Verifying => Loc.T("Проверяем файлы"),
        global::SyneNix.Core.Models.Downloads.DownloadState.Completed => Loc.T("Готово"),
        global::SyneNix.Core.Models.Downloads.DownloadState.Failed => Loc.T("Ошибка загрузки"),
        global::SyneNix.Core.Models.Downloads.DownloadState.Paused => Loc.F("Приостановлено · {0}", ProgressText),
        _ => Loc.T("Ожидание")
    };

    private static string FormatSize(long bytes)
    {
        // Zero and negative sizes both count as unknown.
        if (bytes <= 0)
        {
            return Loc.T("Размер неизвестен");
        }

        // The thresholds use powers of 1024, and "0.#" keeps at most one decimal. For example,
        // 1,572,864 bytes gives 1.5 MB and 512 bytes gives 0.5 KB.
        return bytes >= 1024d * 1024 * 1024
            ? Loc.F("{0:0.#} ГБ", bytes / (1024d * 1024 * 1024))
            : bytes >= 1024d * 1024
                ? Loc.F("{0:0.#} МБ", bytes / (1024d * 1024))
                : Loc.F("{0:0.#} КБ", bytes / 1024d);
    }
}

public partial class NotificationActivityItemViewModel : ViewModelBase
{
    /// <summary>
    /// OpenAsync does anything only when both the route and the callback are set.
    /// </summary>
    private readonly string? _actionRoute;
    private readonly Func<string, Task>? _openAction;

    /// <summary>
    /// Title and message must be non-blank and are trimmed. A blank timeText falls back to the
    /// "just now" text.
    /// </summary>
    public NotificationActivityItemViewModel(string title, string message, string timeText, bool isUnread = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        Title = title.Trim();
        Message = message.Trim();
        TimeText = string.IsNullOrWhiteSpace(timeText) ? Loc.T("Только что") : timeText.Trim();
        IsUnread = isUnread;
    }

    public string Title { get; }
    public string Message { get; }
    public string TimeText { get; }
    [ObservableProperty]
    public partial bool IsUnread { get; set; }

    /// <summary>
    /// Chains to the validating constructor, so a stored notification with a blank title or message
    /// throws. Unread is the inverse of the stored IsRead.
    /// </summary>
    public NotificationActivityItemViewModel(global::SyneNix.Core.Models.Notifications.LauncherNotification notification, Func<string, Task>? openAction)
        : this(notification.Title, notification.Message, FormatTime(notification.CreatedAtUtc), !notification.IsRead)
    {
        Kind = notification.Kind;
        _actionRoute = notification.ActionRoute;
        // A label exists only when there is a route. A route without its own text gets the default
        // open label.
        ActionText = notification.ActionRoute is null ? null : notification.ActionText ?? Loc.T("Открыть");
        _openAction = openAction;
    }

    public global::SyneNix.Core.Models.Notifications.LauncherNotificationKind Kind { get; }
    public string? ActionText { get; }
    public bool HasAction => ActionText is not null && _actionRoute is not null;
    public bool IsError => Kind == global::SyneNix.Core.Models.Notifications.LauncherNotificationKind.Error;

    [RelayCommand]
    private Task OpenAsync()
        => _actionRoute is null || _openAction is null ? Task.CompletedTask : _openAction(_actionRoute);

    /// <summary>
    /// Times under a minute old, including future timestamps with negative age, read as "just now".
    /// Under an hour, the minutes are truncated, so 90 seconds gives 1 minute. After that, the
    /// local clock time is shown, with day and month added when the date is not today.
    /// </summary>
    public static string FormatTime(DateTimeOffset createdAtUtc)
    {
        TimeSpan age = DateTimeOffset.UtcNow - createdAtUtc;
        if (age.TotalMinutes < 1) { return Loc.T("Только что"); }
        if (age.TotalHours < 1) { return Loc.F("{0} мин назад", (int)age.TotalMinutes); }
        return createdAtUtc.ToLocalTime().Date == DateTime.Today
            ? createdAtUtc.ToLocalTime().ToString("HH:mm")
            : createdAtUtc.ToLocalTime().ToString("dd.MM HH:mm");
    }
}
