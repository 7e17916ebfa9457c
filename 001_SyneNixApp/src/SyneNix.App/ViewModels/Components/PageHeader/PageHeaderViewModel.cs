/*
 * Holds the state behind a page header: a breadcrumb trail, an optional search box, and
 * notification and download badge counts. The downloads, notifications and settings commands go to
 * the injected actions service. A page calls Configure to replace the breadcrumbs and search
 * settings, and the search action passed there is what SubmitSearch later runs. Count changes also
 * re-announce the badge properties derived from them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.PageHeader;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.PageHeader;

public partial class PageHeaderViewModel : ViewModelBase
{
    private readonly IPageHeaderActions _actions;
    /// <summary>
    /// Set only by Configure; while null, submitting a search does nothing.
    /// </summary>
    private Func<string, CancellationToken, Task>? _searchAction;

    public ObservableCollection<BreadcrumbItemViewModel> Breadcrumbs { get; } = [];

    [ObservableProperty]
    public partial bool IsSearchVisible { get; private set; }

    [ObservableProperty] private string searchText = string.Empty;

    [ObservableProperty]
    public partial string SearchPlaceholder { get; private set; } = Loc.T("Поиск");

    [ObservableProperty] private int notificationCount;
    [ObservableProperty] private int activeDownloadCount;

    public PageHeaderViewModel(IPageHeaderActions actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        _actions = actions;
    }

    public bool HasNotifications => NotificationCount > 0;

    public bool HasActiveDownloads => ActiveDownloadCount > 0;

    public string NotificationBadgeText => FormatBadgeCount(NotificationCount);

    public string DownloadBadgeText => FormatBadgeCount(ActiveDownloadCount);

    public void Configure(
        IEnumerable<BreadcrumbDefinition> breadcrumbs,
        bool showSearch = false,
        string searchPlaceholder = "Поиск",
        Func<string, CancellationToken, Task>? searchAction = null)
    {
        ArgumentNullException.ThrowIfNull(breadcrumbs);

        // Copied to an array first so the source is enumerated once and its length is known for
        // picking the last item.
        var items = breadcrumbs.ToArray();
        Breadcrumbs.Clear();

        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            // Only the last item is current and loses its open action; with three definitions, the
            // first two stay clickable and the third does not.
            var isCurrent = i == items.Length - 1;
            Breadcrumbs.Add(new BreadcrumbItemViewModel(
                item.Title,
                isCurrent,
                isCurrent ? null : item.OpenAction));
        }

        IsSearchVisible = showSearch;
        // A blank placeholder falls back to the default key, and any other value is still passed
        // through Loc.T.
        SearchPlaceholder = string.IsNullOrWhiteSpace(searchPlaceholder)
            ? Loc.T("Поиск")
            : Loc.T(searchPlaceholder);
        _searchAction = searchAction;

        // Hiding search clears leftover text, while showing it keeps any existing text.
        if (!showSearch)
            SearchText = string.Empty;
    }

    [RelayCommand]
    private Task OpenDownloadsAsync(CancellationToken cancellationToken) =>
        _actions.OpenDownloadsAsync(cancellationToken);

    [RelayCommand]
    private Task OpenNotificationsAsync(CancellationToken cancellationToken) =>
        _actions.OpenNotificationsAsync(cancellationToken);

    [RelayCommand]
    private Task OpenSettingsAsync(CancellationToken cancellationToken) =>
        _actions.OpenSettingsAsync(cancellationToken);

    [RelayCommand]
    private Task SubmitSearchAsync(CancellationToken cancellationToken)
    {
        if (!IsSearchVisible || _searchAction is null)
            return Task.CompletedTask;

        // The text is trimmed before it is handed to the configured action.
        return _searchAction(SearchText.Trim(), cancellationToken);
    }

    /// <summary>
    /// For example, 7 shows "7" and 150 shows "99+".
    /// </summary>
    private static string FormatBadgeCount(int count) =>
        count <= 99 ? count.ToString() : "99+";

    /// <summary>
    /// The dependent properties are computed, so bindings refresh only if this hook raises their
    /// names.
    /// </summary>
    partial void OnNotificationCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasNotifications));
        OnPropertyChanged(nameof(NotificationBadgeText));
    }

    partial void OnActiveDownloadCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasActiveDownloads));
        OnPropertyChanged(nameof(DownloadBadgeText));
    }
}
