/*
 * Runs a server catalog page with three tabs: favorites, popular servers and a third catalog
 * section. Each tab is backed by a paged source that reads the header filter and the search query
 * through delegates when it loads. A revision counter goes up on every filter, search or account
 * change, and each tab records the revision it last loaded with. Filter changes and searches
 * reload only the selected tab, and other tabs reload when they are next selected if their
 * recorded revision is older. When page-request and navigation services are given, cards open a
 * detail page and pinned servers are looked up through a separate popular-section source.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Catalog;
using SyneNix.App.Services.Images;
using SyneNix.App.Services.Launching;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Components.States;
using SyneNix.App.ViewModels.Components.Servers;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Catalog;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Services.Servers;
using SyneNix.Presentation.Mvvm;
using SyneNix.Core.Localization;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;

namespace SyneNix.App.ViewModels.Custom.Main;

public partial class ServersViewModel : PageViewModelBase, IPageSearchContext, IDisposable
{
    /// <summary>
    /// Suggested queries returned by PopularSearchQueries. The list is static, so it is localized
    /// once for the type and shared by every instance.
    /// </summary>
    private static readonly IReadOnlyList<string> DefaultPopularSearchQueries =
    [
        "SkyBlock",
        Loc.T("Выживание"),
        "PvP",
        Loc.T("Мини-игры"),
        Loc.T("Технологии"),
        Loc.T("Квесты"),
        Loc.T("Без грифа"),
        Loc.T("Для друзей")
    ];

    /// <summary>
    /// Goes up by one on every filter, search or account change. Example: tab A loads at revision
    /// 2, then the filter changes while tab B is selected and the counter becomes 3; selecting A
    /// again finds 2 != 3 and reloads it.
    /// </summary>
    private int _criteriaRevision;
    /// <summary>
    /// Maps a tab id to the revision it last loaded with. A missing entry means the tab has not
    /// been shown since it was created or since the last account reset.
    /// </summary>
    private readonly Dictionary<string, int> _tabCriteriaRevisions = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets Dispose run its cleanup only once.
    /// </summary>
    private bool _disposed;

    public ObservableCollection<ServerCatalogTabViewModel> Tabs { get; } = [];

    /// <summary>
    /// Provides eight items for loading placeholders; only the count matters.
    /// </summary>
    public IReadOnlyList<int> LoadingPlaceholders { get; } = Enumerable.Range(0, 8).ToArray();

    /// <summary>
    /// Hooks the default header's FilterChanged event. The main constructor chains here through
    /// this(), so the handler exists before any tab is created.
    /// </summary>
    protected ServersViewModel()
    {
        Header.FilterChanged += OnFilterChanged;
    }

    public ServersViewModel(
        ICatalogService catalogService,
        IFavoriteServerStore favoriteStore,
        IImageLoaderService imageLoader,
        IServerConnectService? connectService = null,
        GameSessionCoordinator? gameSessions = null,
        ICurrentAccountProvider? account = null,
        ServerPageRequest? serverPage = null,
        ISidebarNavigationService? pages = null,
        SidebarPinService? pins = null)
        : this()
    {
        // Built only when both the page request and the navigation service exist. It stores the
        // card in the shared request before navigating to "server". When it is null, sources get
        // no details callback and no pin opener is registered.
        Func<ServerCatalogItemViewModel, CancellationToken, Task>? openDetails = serverPage is null || pages is null
            ? null
            : (card, _) =>
            {
                serverPage.Set(card);
                return pages.NavigateAsync("server");
            };

        ArgumentNullException.ThrowIfNull(catalogService);
        // The handler is posted to the UI thread before it touches tabs. It resets every tab, then
        // loads the selected tab only if an account is signed in; after a sign-out the tabs stay
        // empty until one is selected.
        if (account is not null)
            account.AccountChanged += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                ResetForAccountChange();
                if (account.CurrentAccountId is not null && SelectedTab is { } t)
                {
                    _tabCriteriaRevisions[t.Id] = _criteriaRevision;
                    t.EnsureLoadedAsync();
                }
            });
        ArgumentNullException.ThrowIfNull(favoriteStore);
        ArgumentNullException.ThrowIfNull(imageLoader);
        // Local factories capture the services. Filter and query are passed as lambdas, so a
        // source reads the current values when it loads, including after Header is replaced.
        ServerCatalogTabViewModel CreateTab(string id, string title, ServerCatalogSection section) =>
            new(id, title, CreateSource(section));
        ServerCatalogPagedSource CreateSource(ServerCatalogSection section) =>
            new(
                section,
                catalogService,
                favoriteStore,
                imageLoader,
                () => Header.CurrentFilter,
                () => SearchQuery,
                connectService,
                gameSessions,
                openDetails);

        // A pin opener needs both the pin service and details navigation.
        if (pins is not null && openDetails is not null)
        {
            // This source is used only to find pinned servers by id and is not shown in any tab.
            ServerCatalogPagedSource lookup = CreateSource(ServerCatalogSection.Popular);
            var open = openDetails;
            pins.RegisterOpener(SidebarPinKind.Server, async (pin, token) =>
            {
                ServerCatalogItemViewModel? card;
                // Network, cancellation, JSON and invalid-operation failures count as "not found",
                // and the opener returns false. Any other exception propagates to the pin service.
                try
                { card = await lookup.FindAsync(pin.TargetId, token); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
                { card = null; }
                if (card is null)
                    return false;
                await open(card, token);
                return true;
            });
        }

        // ConfigureTabs and ShowPopularServers match on these ids. Tabs[0] is the one selected
        // first.
        Tabs.Add(CreateTab("my-servers", Loc.T("Избранное"), ServerCatalogSection.Favorites));
        Tabs.Add(CreateTab("popular-servers", Loc.T("Популярные серверы"), ServerCatalogSection.Popular));
        Tabs.Add(CreateTab("calbetia-servers", Loc.T("CalbeTia серверы"), ServerCatalogSection.CalbeTia));
        ConfigureTabs();
        // Assigning SelectedTab runs OnSelectedTabChanged, which starts the first load of the
        // favorites tab.
        SelectedTab = Tabs[0];
    }

    [ObservableProperty]
    public partial ServerCatalogTabViewModel? SelectedTab { get; set; }

    [ObservableProperty]
    public partial ServerFilterHeaderViewModel Header { get; protected set; } = new();

    public event EventHandler? SearchRequested;

    [ObservableProperty] public partial string SearchQuery { get; set; } = string.Empty;

    public event EventHandler? SearchQueryChanged;

    public string SearchPlaceholder => Loc.T("Поиск серверов");

    public IReadOnlyList<string> PopularSearchQueries => DefaultPopularSearchQueries;

    /// <summary>
    /// Sets a loading message and an empty state for each tab, chosen by id. Any id other than the
    /// first two gets the popular loading message and the third section's empty state, whose
    /// primary action is that tab's own RetryCommand.
    /// </summary>
    protected void ConfigureTabs()
    {
        foreach (var tab in Tabs)
        {
            tab.LoadingState.Message = tab.Id switch
            {
                "my-servers" => Loc.T("Загружаем избранные серверы…"),
                "calbetia-servers" => Loc.T("Загружаем серверы CalbeTia…"),
                _ => Loc.T("Загружаем популярные серверы…")
            };

            switch (tab.Id)
            {
                case "my-servers":
                    tab.EmptyState.Configure(
                        Loc.T("Пока нет избранных серверов"),
                        Loc.T("Добавьте сервер из каталога кнопкой «☆ В избранное» — он появится здесь."),
                        Loc.T("Посмотреть популярные серверы"),
                        ShowPopularServersCommand,
                        Loc.T("Подобрать сервер по интересам"),
                        OpenSearchCommand);
                    break;
                case "popular-servers":
                    tab.EmptyState.Configure(
                        Loc.T("По вашему запросу серверов не нашлось"),
                        Loc.T("Попробуйте убрать часть фильтров или описать, во что хочется сыграть."),
                        Loc.T("Сбросить поиск и фильтры"),
                        ResetSearchAndFiltersCommand,
                        Loc.T("Изменить запрос"),
                        OpenSearchCommand);
                    break;
                default:
                    tab.EmptyState.Configure(
                        Loc.T("Серверы CalbeTia пока не найдены"),
                        Loc.T("Каталог может обновляться. Попробуйте ещё раз чуть позже."),
                        Loc.T("Обновить список"),
                        tab.RetryCommand,
                        Loc.T("Посмотреть популярные серверы"),
                        ShowPopularServersCommand);
                    break;
            }
        }
    }

    /// <summary>
    /// Raising the revision and clearing the map makes every tab count as never loaded. The next
    /// selection goes through EnsureLoadedAsync after Reset.
    /// </summary>
    public void ResetForAccountChange()
    {
        _criteriaRevision++;
        _tabCriteriaRevisions.Clear();
        foreach (var tab in Tabs)
            tab.Reset();
    }

    [RelayCommand]
    private void OpenSearch() => SearchRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The trimmed query is stored first, so the source's query delegate sees it during the reload
    /// that follows.
    /// </summary>
    public async Task SearchAsync(string query, CancellationToken cancellationToken = default)
    {
        SearchQuery = query.Trim();
        await ReloadSelectedForCriteriaChangeAsync(cancellationToken);
    }

    [RelayCommand]
    private void ResetSearchAndFilters()
    {
        // Clearing SearchQuery does not reload anything here; a reload comes only through
        // OnFilterChanged when the header raises its event.
        SearchQuery = string.Empty;
        Header.Reset();
    }

    [RelayCommand]
    private void ShowPopularServers()
    {
        // Falls back to the first tab if no tab has the popular id, and to null if Tabs is empty.
        SelectedTab = Tabs.FirstOrDefault(static tab => tab.Id == "popular-servers") ?? Tabs.FirstOrDefault();
    }

    /// <summary>
    /// The revision goes up even with no selected tab, so every tab becomes stale. The reload is
    /// started without being awaited.
    /// </summary>
    private void OnFilterChanged(object? sender, ServerFilterChangedEventArgs eventArgs)
    {
        _criteriaRevision++;
        if (SelectedTab is null)
            return;

        _tabCriteriaRevisions[SelectedTab.Id] = _criteriaRevision;
        _ = SelectedTab.ReloadAsync();
    }

    /// <summary>
    /// Same steps as OnFilterChanged, but the reload is awaited and can be cancelled, so
    /// SearchAsync completes only after the data is back.
    /// </summary>
    private async Task ReloadSelectedForCriteriaChangeAsync(CancellationToken cancellationToken)
    {
        _criteriaRevision++;
        if (SelectedTab is null)
        {
            return;
        }

        _tabCriteriaRevisions[SelectedTab.Id] = _criteriaRevision;
        await SelectedTab.ReloadAsync(cancellationToken);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unhooks the current header so filter events no longer reach a disposed page.
        Header.FilterChanged -= OnFilterChanged;
        foreach (var tab in Tabs)
        {
            tab.Dispose();
        }

        // The tabs are cleared after each one is disposed. SelectedTab keeps its reference.
        Tabs.Clear();
        _tabCriteriaRevisions.Clear();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Chooses between a full reload and a lazy first load. In both cases the tab is stamped with
    /// the current revision before loading starts.
    /// </summary>
    partial void OnSelectedTabChanged(ServerCatalogTabViewModel? value)
    {
        if (value is null)
        {
            return;
        }

        // First visit since creation or reset: record the current revision and load if needed.
        if (!_tabCriteriaRevisions.TryGetValue(value.Id, out var criteriaRevision))
        {
            _tabCriteriaRevisions[value.Id] = _criteriaRevision;
            _ = value.EnsureLoadedAsync();
            return;
        }

        var hasCurrentCriteria = criteriaRevision == _criteriaRevision;
        _tabCriteriaRevisions[value.Id] = _criteriaRevision;
        // A stale tab reloads only if it has loaded before. A tab that never initialized loads
        // with the current criteria through EnsureLoadedAsync anyway.
        if (!hasCurrentCriteria && value.IsInitialized)
        {
            _ = value.ReloadAsync();
        }
        else
        {
            _ = value.EnsureLoadedAsync();
        }
    }

    /// <summary>
    /// Moves the subscription to the new header, so only the header currently shown drives reloads.
    /// </summary>
    partial void OnHeaderChanged(ServerFilterHeaderViewModel oldValue, ServerFilterHeaderViewModel newValue)
    {
        oldValue.FilterChanged -= OnFilterChanged;
        newValue.FilterChanged += OnFilterChanged;
    }

    /// <summary>
    /// Raised for every change, including those made by SearchAsync and by the reset command.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        SearchQueryChanged?.Invoke(this, EventArgs.Empty);
    }
}
