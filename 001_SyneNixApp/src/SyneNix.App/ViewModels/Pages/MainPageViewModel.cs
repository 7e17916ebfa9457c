/*
 * Drives the main shell page by wiring a sidebar, a page header and an activity center together
 * and swapping the current page view model as the user navigates. The constructor registers each
 * supplied page under a route name with its breadcrumb trail, and the sidebar later calls the
 * stored open delegate, which runs OpenPageAsync to deactivate the old page and activate the new
 * one. The sidebar's Navigated event then rebuilds the header breadcrumbs and the section tabs. A
 * page's own title can replace the last breadcrumb, and earlier breadcrumbs become links when
 * their text maps back to a route. Header badge counts follow the activity center's download and
 * unread notification counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.Services.Sidebar;
using SyneNix.App.ViewModels.Components.Common;
using SyneNix.App.ViewModels.Components.Shell;
using SyneNix.App.ViewModels.Components.Sidebar;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Presentation.Mvvm;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using SyneNix.App.Controls.Layout;
using SyneNix.App.Services.Auth;
using SyneNix.Core.Services.Auth;
using SyneNix.Core.Services.Builds;
using SyneNix.App.Services.Notifications;
using SyneNix.App.Services.Theming;
using SyneNix.App.Services.Launching;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Friends;

namespace SyneNix.App.ViewModels.Pages;

/// <summary>
/// Takes a snapshot of a SavedAccount: every value is read once in the constructor, so later
/// changes to the account do not show here.
/// </summary>
public sealed class SavedAccountItemViewModel
{
    public SavedAccountItemViewModel(SavedAccount account, Func<SavedAccountItemViewModel, Task> switchTo)
    {
        AccountId = account.AccountId;
        DisplayName = account.DisplayName;
        // The UTC timestamp is converted to local time and always formatted with the ru-RU
        // culture, whatever the interface language is.
        LastUsedText = SyneNix.Core.Localization.Loc.T("Последний вход ") + account.LastUsedUtc.ToLocalTime().ToString("d MMM, HH:mm", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
        // Passes this item back to the callback so the owner knows which account to switch to; the
        // switching logic itself belongs to the owner.
        SwitchCommand = new AsyncRelayCommand(() => switchTo(this));
    }

    public Guid AccountId { get; }
    public string DisplayName { get; }
    public string LastUsedText { get; }
    /// <summary>
    /// Computed on every read rather than stored.
    /// </summary>
    public string AutomationName => SyneNix.Core.Localization.Loc.T("Войти как ") + DisplayName;
    public IAsyncRelayCommand SwitchCommand { get; }
}

public partial class MainPageViewModel : PageViewModelBase
{
    /// <summary>
    /// These lists are built once at type initialization, so they keep the localized text from that
    /// moment. The last entry of each list is the key that RegisterRoute stores in _routesByTitle.
    /// </summary>
    private static readonly IReadOnlyList<string> PlayBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Играть")];
    private static readonly IReadOnlyList<string> BuildsBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Сборки")];
    private static readonly IReadOnlyList<string> BuildBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Сборки"), SyneNix.Core.Localization.Loc.T("Сборка")];
    private static readonly IReadOnlyList<string> PackBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Сборки"), SyneNix.Core.Localization.Loc.T("Импортированная сборка")];
    private static readonly IReadOnlyList<string> ServersBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Серверы")];
    private static readonly IReadOnlyList<string> ServerBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Серверы"), SyneNix.Core.Localization.Loc.T("Сервер")];
    private static readonly IReadOnlyList<string> ModsBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Модификации")];
    private static readonly IReadOnlyList<string> ModBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Модификации"), SyneNix.Core.Localization.Loc.T("Мод")];
    private static readonly IReadOnlyList<string> ProfileBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Профиль")];
    private static readonly IReadOnlyList<string> FriendsBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Друзья")];
    private static readonly IReadOnlyList<string> FriendBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Друзья"), SyneNix.Core.Localization.Loc.T("Друг")];
    private static readonly IReadOnlyList<string> LocalServersBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Свой сервер")];
    private static readonly IReadOnlyList<string> SettingsBreadcrumbs = [SyneNix.Core.Localization.Loc.T("Главное"), SyneNix.Core.Localization.Loc.T("Настройки")];
    /// <summary>
    /// Maps breadcrumb text to a route name with ordinal comparison, and ConfigureHeader uses it to
    /// turn non-final breadcrumbs into links. Entries are added with TryAdd, so when two routes end
    /// in the same text the first registration wins.
    /// </summary>
    private readonly Dictionary<string, string> _routesByTitle = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the raw trail from the last ConfigureHeader call, before any page title is put in, so
    /// a later title change can rebuild the header from it.
    /// </summary>
    private IReadOnlyList<string> _breadcrumbs = PlayBreadcrumbs;

    /// <summary>
    /// The first six dependencies are required. A route is registered for each optional view model
    /// only when it is supplied, so a null one leaves its route unknown to the sidebar.
    /// </summary>
    public MainPageViewModel(
        SidebarViewModel sidebar,
        PageHeaderViewModel header,
        PlayViewModel playViewModel,
        ServersViewModel serversViewModel,
        ModsViewModel modsViewModel,
        ShellActivityCenterViewModel activityCenter,
        AppearanceViewModel? appearanceViewModel = null,
        SettingsViewModel? settingsViewModel = null,
        ProfileViewModel? profileViewModel = null,
        FriendsViewModel? friendsViewModel = null,
        LocalServersViewModel? localServersViewModel = null,
        LibraryViewModel? libraryViewModel = null,
        SocialNotificationPoller? socialNotifications = null,
        ICurrentAccountProvider? account = null,
        AppearanceState? appearance = null,
        BuildDetailsViewModel? buildDetailsViewModel = null,
        ServerDetailsViewModel? serverDetailsViewModel = null,
        ModDetailsViewModel? modDetailsViewModel = null,
        PackDetailsViewModel? packDetailsViewModel = null,
        FriendDetailsViewModel? friendDetailsViewModel = null,
        FriendPresenceCoordinator? friendPresence = null)
    {
        // Falls back to a new AppearanceState when none is injected; this runs before the argument
        // checks.
        Appearance = appearance ?? new AppearanceState();
        ArgumentNullException.ThrowIfNull(sidebar);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(playViewModel);
        ArgumentNullException.ThrowIfNull(serversViewModel);
        ArgumentNullException.ThrowIfNull(modsViewModel);
        ArgumentNullException.ThrowIfNull(activityCenter);

        Sidebar = sidebar;
        Header = header;
        ActivityCenter = activityCenter;
        Sidebar.Navigated += OnSidebarNavigated;
        ActivityCenter.Downloads.CollectionChanged += OnActivityCollectionChanged;
        ActivityCenter.Notifications.CollectionChanged += OnActivityCollectionChanged;
        ActivityCenter.PropertyChanged += OnActivityCenterPropertyChanged;
        // Search requests and query changes are forwarded only from the servers and mods pages.
        SubscribeSearchContext(serversViewModel);
        SubscribeSearchContext(modsViewModel);

        // The root breadcrumb is not the last entry of any list, so RegisterRoute never maps it.
        // Setting it here, before any registration, makes it link to "play".
        _routesByTitle[SyneNix.Core.Localization.Loc.T("Главное")] = "play";
        RegisterRoute("play", PlayBreadcrumbs, cancellationToken => OpenPageAsync(playViewModel, cancellationToken));
        if (libraryViewModel is not null)
        {
            RegisterRoute("builds", BuildsBreadcrumbs, cancellationToken => OpenPageAsync(libraryViewModel, cancellationToken));
        }
        if (buildDetailsViewModel is not null)
        {
            RegisterRoute("build", BuildBreadcrumbs, cancellationToken => OpenPageAsync(buildDetailsViewModel, cancellationToken));
        }
        if (packDetailsViewModel is not null)
        {
            RegisterRoute("pack", PackBreadcrumbs, cancellationToken => OpenPageAsync(packDetailsViewModel, cancellationToken));
        }
        RegisterRoute("servers", ServersBreadcrumbs, cancellationToken => OpenPageAsync(serversViewModel, cancellationToken));
        if (serverDetailsViewModel is not null)
        {
            RegisterRoute("server", ServerBreadcrumbs, cancellationToken => OpenPageAsync(serverDetailsViewModel, cancellationToken));
        }
        RegisterRoute("mods", ModsBreadcrumbs, cancellationToken => OpenPageAsync(modsViewModel, cancellationToken));
        if (modDetailsViewModel is not null)
        {
            RegisterRoute("mod", ModBreadcrumbs, cancellationToken => OpenPageAsync(modDetailsViewModel, cancellationToken));
        }
        if (profileViewModel is not null)
        {
            RegisterRoute("profile", ProfileBreadcrumbs, cancellationToken => OpenPageAsync(profileViewModel, cancellationToken));
        }
        if (localServersViewModel is not null)
        {
            RegisterRoute("local-servers", LocalServersBreadcrumbs, cancellationToken => OpenPageAsync(localServersViewModel, cancellationToken));
        }
        if (friendsViewModel is not null)
        {
            RegisterRoute("friends", FriendsBreadcrumbs, cancellationToken => OpenPageAsync(friendsViewModel, cancellationToken));
        }
        if (friendDetailsViewModel is not null)
        {
            RegisterRoute("friend", FriendBreadcrumbs, cancellationToken => OpenPageAsync(friendDetailsViewModel, cancellationToken));
        }
        if (settingsViewModel is not null)
        {
            RegisterRoute("settings", SettingsBreadcrumbs, cancellationToken => OpenPageAsync(settingsViewModel, cancellationToken));
        }

        // The first page is set directly rather than through OpenPageAsync: there is no previous
        // page to deactivate, and the activation task is not awaited.
        CurrentPage = playViewModel;
        playViewModel.ActivateAsync(CancellationToken.None);
        if (account is not null)
        {
            // Runs on the UI thread. It does nothing when no account is current; otherwise it
            // clears remembered scroll positions, closes the sidebar and the profile menu, and
            // returns to "play".
            account.AccountChanged += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (!account.CurrentAccountId.HasValue)
                {
                    return;
                }

                global::SyneNix.App.Controls.Layout.ScrollMemory.Clear();
                Sidebar.IsOpen = false;
                Sidebar.Profile.IsMenuOpen = false;
                Sidebar.NavigateAsync("play");
            });
        }
        // The sidebar has not raised Navigated for the initial page, so the header is set up by
        // hand here and no section tabs are built.
        ConfigureHeader(PlayBreadcrumbs);
        SynchronizeHeaderBadges();
        // Started without awaiting, so the constructor returns before the download list is loaded.
        ActivityCenter.RefreshDownloadsAsync();
        socialNotifications?.Start();
        friendPresence?.Start();
    }

    public SidebarViewModel Sidebar { get; }

    public AppearanceState Appearance { get; }

    public PageHeaderViewModel Header { get; }

    public ShellActivityCenterViewModel ActivityCenter { get; }

    [ObservableProperty]
    public partial ViewModelBase? CurrentPage { get; protected set; }

    /// <summary>
    /// Moves the title subscription from the old page to the new one, so only the visible page's
    /// title changes can rebuild the header.
    /// </summary>
    partial void OnCurrentPageChanged(ViewModelBase? oldValue, ViewModelBase? newValue)
    {
        if (oldValue is IBreadcrumbTitle oldTitledPage)
        {
            oldTitledPage.PropertyChanged -= OnBreadcrumbTitleChanged;
        }

        if (newValue is IBreadcrumbTitle newTitledPage)
        {
            newTitledPage.PropertyChanged += OnBreadcrumbTitleChanged;
        }
    }

    /// <summary>
    /// Records the last breadcrumb as a link target, then hands the route, trail and opener to the
    /// sidebar, which owns the navigation itself.
    /// </summary>
    private void RegisterRoute(string route, IReadOnlyList<string> breadcrumbs, Func<CancellationToken, Task> open)
    {
        _routesByTitle.TryAdd(breadcrumbs[^1], route);
        Sidebar.RegisterRoute(route, breadcrumbs, open);
    }

    /// <summary>
    /// The sender check guards against a page that raises the event after it has stopped being
    /// current.
    /// </summary>
    private void OnBreadcrumbTitleChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(IBreadcrumbTitle.BreadcrumbTitle) &&
            ReferenceEquals(sender, CurrentPage))
        {
            ConfigureHeader(_breadcrumbs);
        }
    }

    /// <summary>
    /// Throws before changing any state if cancellation was already requested. Reopening the page
    /// that is already current skips deactivation but still reactivates it. Deactivation is not
    /// awaited, and the activation task is returned so the caller can await it.
    /// </summary>
    private Task OpenPageAsync(ViewModelBase page, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ActivityCenter.ClosePanel();
        if (CurrentPage is PageViewModelBase current && !ReferenceEquals(current, page))
        {
            current.DeactivateAsync(cancellationToken);
        }
        CurrentPage = page;
        return page is PageViewModelBase activatable ? activatable.ActivateAsync(cancellationToken) : Task.CompletedTask;
    }

    private void OnSidebarNavigated(object? sender, SidebarNavigatedEventArgs eventArgs)
    {
        // The header is rebuilt first and the tabs second, both from the route and trail the
        // sidebar reports.
        ConfigureHeader(eventArgs.Breadcrumbs);
        UpdateSectionTabs(eventArgs.Route);
    }

    [ObservableProperty]
    public partial bool HasSectionTabs { get; private set; }

    /// <summary>
    /// Rebuilds the tab list on every navigation. The tab whose route equals the current one is
    /// marked selected. A route that belongs to no group yields no tabs, so HasSectionTabs becomes
    /// false.
    /// </summary>
    private void UpdateSectionTabs(string route)
    {
        SectionTabs.Clear();
        foreach (var tab in SectionGroups.TabsOf(route))
        {
            // Each iteration gets its own captured tab, so every command navigates to its own
            // route.
            SectionTabs.Add(new SectionTabViewModel(SyneNix.Core.Localization.Loc.T(tab.Title), tab.Route == route, () => Sidebar.NavigateAsync(tab.Route)));
        }
        HasSectionTabs = SectionTabs.Count > 0;
    }

    public ObservableCollection<SectionTabViewModel> SectionTabs { get; } = new();

    /// <summary>
    /// Example: with trail [root, Builds, Build] and a current page titled "X", the shown titles
    /// become [root, Builds, X]. The root and Builds entries link to "play" and "builds", and the
    /// last entry never links. Route lookup uses the raw texts, not substituted titles. An empty
    /// trail skips substitution.
    /// </summary>
    private void ConfigureHeader(IEnumerable<string> breadcrumbs)
    {
        // Copies the input so later changes by the caller cannot alter the stored trail.
        _breadcrumbs = breadcrumbs.ToArray();
        // A second copy, so putting the page title in does not overwrite the raw text used for
        // route lookup.
        var titles = _breadcrumbs.ToArray();
        if (CurrentPage is IBreadcrumbTitle titledPage &&
            titledPage.BreadcrumbTitle is { Length: > 0 } title &&
            titles.Length > 0)
        {
            titles[^1] = title;
        }

        // A projection that runs only when the header enumerates it.
        var breadcrumbDefinitions = titles.Select((title, index) =>
        {
            if (index >= titles.Length - 1 || !_routesByTitle.TryGetValue(_breadcrumbs[index], out var route))
            {
                return new BreadcrumbDefinition(title);
            }

            return new BreadcrumbDefinition(title, _ => Sidebar.NavigateAsync(route));
        });

        // A page that implements the search context gets a visible search box with its own
        // placeholder, handler, current query and suggestions; any other page gets breadcrumbs
        // only.
        if (CurrentPage is IPageSearchContext searchContext)
        {
            Header.Configure(
                breadcrumbDefinitions,
                showSearch: true,
                searchPlaceholder: searchContext.SearchPlaceholder,
                searchAction: searchContext.SearchAsync,
                searchText: searchContext.SearchQuery,
                popularSearchQueries: searchContext.PopularSearchQueries);
        }
        else
        {
            Header.Configure(breadcrumbDefinitions);
        }
    }

    private void SubscribeSearchContext(IPageSearchContext searchContext)
    {
        searchContext.SearchRequested += OnSearchRequested;
        searchContext.SearchQueryChanged += OnSearchQueryChanged;
    }

    private void OnSearchRequested(object? sender, EventArgs eventArgs)
    {
        // Only the visible page may pull focus into the header search box.
        if (ReferenceEquals(sender, CurrentPage))
        {
            Header.RequestSearchFocus();
        }
    }

    /// <summary>
    /// When the current page shows no search box, it first navigates to "builds". The focus request
    /// is posted at Loaded priority so it runs after the new page and header have been laid out.
    /// </summary>
    public async Task QuickSearchAsync()
    {
        if (!Header.IsSearchVisible)
        {
            await Sidebar.NavigateAsync("builds");
        }
        Dispatcher.UIThread.Post(Header.RequestSearchFocus, DispatcherPriority.Loaded);
    }

    private void OnSearchQueryChanged(object? sender, EventArgs eventArgs)
    {
        // Mirrors the page's query into the header only while that page is current, so background
        // pages cannot change the visible text.
        if (sender is IPageSearchContext searchContext && ReferenceEquals(sender, CurrentPage))
        {
            Header.SearchText = searchContext.SearchQuery;
        }
    }

    private void OnActivityCollectionChanged(object? sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        SynchronizeHeaderBadges();
    }

    private void OnActivityCenterPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Opening the activity center closes the sidebar, so the two panels are never both open
        // through this path.
        if (eventArgs.PropertyName == nameof(ShellActivityCenterViewModel.IsOpen) && ActivityCenter.IsOpen)
        {
            Sidebar.IsOpen = false;
        }

        // Only count changes refresh the badges; other property changes are ignored.
        if (eventArgs.PropertyName is nameof(ShellActivityCenterViewModel.ActiveDownloadCount)
            or nameof(ShellActivityCenterViewModel.UnreadNotificationCount))
        {
            SynchronizeHeaderBadges();
        }
    }

    /// <summary>
    /// Copies both counts at once; it is called from the constructor and whenever a collection or
    /// count changes.
    /// </summary>
    private void SynchronizeHeaderBadges()
    {
        Header.ActiveDownloadCount = ActivityCenter.ActiveDownloadCount;
        Header.NotificationCount = ActivityCenter.UnreadNotificationCount;
    }
}

public sealed partial class SectionTabViewModel(string title, bool isSelected, Func<Task<bool>> open) : ObservableObject
{
    public string Title { get; } = title;
    public bool IsSelected { get; } = isSelected;

    /// <summary>
    /// Generates OpenCommand. A selected tab does nothing, and otherwise the delegate runs and its
    /// bool result is dropped.
    /// </summary>
    [RelayCommand]
    private Task OpenAsync() => IsSelected ? Task.CompletedTask : open();
}

/// <summary>
/// Adds no members; its behaviour comes from PageViewModelBase.
/// </summary>
public class WelcomePageViewModel : PageViewModelBase
{
}
