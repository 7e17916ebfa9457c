/*
 * Drives a page header made of breadcrumbs, an optional search box with popular-query suggestions,
 * and notification and download badges. A page calls Configure to reset the breadcrumbs, search
 * visibility, placeholder, search callback, text and suggestions together, while SetBreadcrumbs
 * replaces only the trail. Submitting a search, directly or by picking a suggestion, runs the
 * stored callback with the trimmed text and then closes the suggestion list. The badge counts feed
 * derived visibility and text properties, which the generated change hooks re-raise. The
 * downloads, notifications and settings commands delegate to the injected actions.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.PageHeader;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Common;

public partial class PageHeaderViewModel : ViewModelBase
{
    private readonly IPageHeaderActions _actions;
    /// <summary>
    /// Replaced on every Configure call; when it is null, submitting does nothing.
    /// </summary>
    private Func<string, CancellationToken, Task>? _searchAction;

    private bool _isSearchVisible;

    [ObservableProperty]
    private string _searchText = string.Empty;

    private string _searchPlaceholder = Loc.T("Поиск");

    [ObservableProperty]
    private bool _isSearchSuggestionsOpen;

    [ObservableProperty]
    private int _notificationCount;

    [ObservableProperty]
    private int _activeDownloadCount;

    public PageHeaderViewModel(IPageHeaderActions actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        _actions = actions;
    }

    public ObservableCollection<BreadcrumbItemViewModel> Breadcrumbs { get; } = new();

    public ObservableCollection<SearchSuggestionViewModel> PopularSearchQueries { get; } = new();

    public event EventHandler? SearchFocusRequested;

    public bool IsSearchVisible
    {
        get => _isSearchVisible;
        private set => SetProperty(ref _isSearchVisible, value);
    }

    public string SearchPlaceholder
    {
        get => _searchPlaceholder;
        private set => SetProperty(ref _searchPlaceholder, value);
    }

    public bool HasNotifications => NotificationCount > 0;

    public bool HasActiveDownloads => ActiveDownloadCount > 0;

    public string NotificationBadgeText => FormatBadgeCount(NotificationCount);

    public string DownloadBadgeText => FormatBadgeCount(ActiveDownloadCount);

    public bool HasPopularSearchQueries => PopularSearchQueries.Count > 0;

    public void Configure(
        IEnumerable<BreadcrumbDefinition> breadcrumbs,
        bool showSearch = false,
        string searchPlaceholder = "Поиск",
        Func<string, CancellationToken, Task>? searchAction = null,
        string searchText = "",
        IEnumerable<string>? popularSearchQueries = null)
    {
        ArgumentNullException.ThrowIfNull(breadcrumbs);

        SetBreadcrumbs(breadcrumbs);
        IsSearchVisible = showSearch;
        // Blank input falls back to the localized default; any other text is localized and then
        // gets the "  ·  Ctrl+K" hint appended.
        SearchPlaceholder = (string.IsNullOrWhiteSpace(searchPlaceholder) ? Loc.T("Поиск") : Loc.T(searchPlaceholder)) + "  ·  Ctrl+K";
        _searchAction = searchAction;
        // When search is hidden, the text always starts empty.
        SearchText = showSearch ? searchText : string.Empty;

        PopularSearchQueries.Clear();
        if (showSearch && popularSearchQueries is not null)
        {
            // Drops blank entries, trims the rest, removes case-insensitive duplicates and keeps
            // at most eight, so " Maps", "maps" and "" yield a single "Maps".
            foreach (var query in popularSearchQueries
                         .Where(query => !string.IsNullOrWhiteSpace(query))
                         .Select(query => query.Trim())
                         .Distinct(StringComparer.CurrentCultureIgnoreCase)
                         .Take(8))
            {
                PopularSearchQueries.Add(new SearchSuggestionViewModel(query, SelectPopularSearchAsync));
            }
        }

        // HasPopularSearchQueries is computed from the collection count, so its change has to be
        // raised by hand.
        OnPropertyChanged(nameof(HasPopularSearchQueries));
        IsSearchSuggestionsOpen = false;
    }

    public void SetBreadcrumbs(IEnumerable<BreadcrumbDefinition> breadcrumbs)
    {
        ArgumentNullException.ThrowIfNull(breadcrumbs);

        // The sequence is materialized first, so the last index is known and the input is fully
        // read before the old items are cleared.
        var items = breadcrumbs.ToArray();
        Breadcrumbs.Clear();

        for (var index = 0; index < items.Length; index++)
        {
            var item = items[index];
            // Only the final item is marked current and given no open action; with three items,
            // indexes 0 and 1 keep their actions.
            var isCurrent = index == items.Length - 1;
            Breadcrumbs.Add(new BreadcrumbItemViewModel(item.Title, isCurrent, isCurrent ? null : item.OpenAction));
        }
    }

    public void OpenSearchSuggestions()
    {
        if (!IsSearchVisible || !HasPopularSearchQueries)
        {
            return;
        }

        IsSearchSuggestionsOpen = true;
    }

    public void RequestSearchFocus()
    {
        if (!IsSearchVisible)
        {
            return;
        }

        // Opens the suggestions before raising the focus event; OpenSearchSuggestions does nothing
        // when the list is empty.
        OpenSearchSuggestions();
        SearchFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private Task OpenDownloadsAsync(CancellationToken cancellationToken)
    {
        return _actions.OpenDownloadsAsync(cancellationToken);
    }

    [RelayCommand]
    private Task OpenNotificationsAsync(CancellationToken cancellationToken)
    {
        return _actions.OpenNotificationsAsync(cancellationToken);
    }

    [RelayCommand]
    private Task OpenSettingsAsync(CancellationToken cancellationToken)
    {
        return _actions.OpenSettingsAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task SubmitSearchAsync(CancellationToken cancellationToken)
    {
        if (!IsSearchVisible || _searchAction is null)
        {
            return;
        }

        await _searchAction(SearchText.Trim(), cancellationToken);
        // Reached only if the callback finishes without throwing, so a failed search leaves the
        // suggestions open.
        IsSearchSuggestionsOpen = false;
    }

    /// <summary>
    /// Each suggestion's command calls this: it puts the query into the box and reuses the normal
    /// submit path, which trims it again.
    /// </summary>
    private async Task SelectPopularSearchAsync(string query, CancellationToken cancellationToken)
    {
        SearchText = query;
        await SubmitSearchAsync(cancellationToken);
    }

    private static string FormatBadgeCount(int count)
    {
        // For example, 5 gives "5", 99 gives "99" and 150 gives "99+".
        return count > 99 ? "99+" : count.ToString();
    }

    /// <summary>
    /// The derived badge properties don't notify on their own, so this generated hook raises them.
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

/// <summary>
/// One popular-search entry whose command passes its trimmed text to the header's select callback;
/// construction throws on blank text or a null callback.
/// </summary>
public sealed class SearchSuggestionViewModel : ViewModelBase
{
    public SearchSuggestionViewModel(string text, Func<string, CancellationToken, Task> selectAction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        ArgumentNullException.ThrowIfNull(selectAction);

        Text = text.Trim();
        SelectCommand = new AsyncRelayCommand(cancellationToken => selectAction(Text, cancellationToken));
    }

    public string Text { get; }

    public IAsyncRelayCommand SelectCommand { get; }
}
