/*
 * Serves a mod catalog tab one page at a time, drawing on either the user's saved groups or remote
 * search results depending on the section. The first page, or any page requested while nothing is
 * cached, reads the current query and filter through the supplied delegates, fetches and sorts the
 * full result list, and keeps it as a snapshot. Later pages only slice that snapshot by offset.
 * Cursors are plain decimal offsets, and a null next cursor marks the end. Each entry becomes an
 * item view model whose action and details handler come from the optional delegates, and search
 * notices go to the UI thread through NoticeChanged.
 */
using System.Globalization;
using Avalonia.Threading;
using SyneNix.App.Core.Paging;
using SyneNix.App.Services.Images;
using SyneNix.App.Services.Mods;
using SyneNix.App.ViewModels.Components.Mods;
using SyneNix.Core.Models.Mods;
using SyneNix.Core.Services.Mods;

namespace SyneNix.App.Services.Catalog;

public sealed class ModCatalogPagedSource : IPagedTabSource<ModCatalogItemViewModel>
{
    private readonly ModCatalogSection _section;
    private readonly IModBrowserService _browserService;
    private readonly IModGroupStore _groupStore;
    private readonly IImageLoaderService _imageLoader;
    /// <summary>
    /// Called again on every snapshot refresh, so each new listing reflects the query and filters
    /// current at that moment.
    /// </summary>
    private readonly Func<ModFilterState> _filterProvider;
    private readonly Func<string> _queryProvider;
    /// <summary>
    /// Optional; when it is absent, the item gets no action and the default button label.
    /// </summary>
    private readonly Func<ModSearchResult, (string ButtonText, Func<CancellationToken, Task> Action)>? _actionFactory;
    /// <summary>
    /// Full sorted list from the last refresh; later pages are cut from it, so items don't shift
    /// between pages of one listing.
    /// </summary>
    private IReadOnlyList<ModSearchResult>? _searchSnapshot;
    private IReadOnlyList<ModGroup>? _groupSnapshot;

    /// <summary>
    /// Read each time a group page is built, so setting it later affects only pages created
    /// afterwards.
    /// </summary>
    public Func<ModGroup, CancellationToken, Task>? OpenGroup { get; set; }

    private readonly Func<ModCatalogItemViewModel, CancellationToken, Task>? _openDetails;

    /// <summary>
    /// Receives the joined notice text, or null when there is none, plus whether it can be
    /// dismissed; it is posted to the UI thread and raised only by search refreshes.
    /// </summary>
    public Action<string?, bool>? NoticeChanged { get; set; }

    public ModCatalogPagedSource(
        ModCatalogSection section,
        IModBrowserService browserService,
        IModGroupStore groupStore,
        IImageLoaderService imageLoader,
        Func<ModFilterState> filterProvider,
        Func<string> queryProvider,
        Func<ModSearchResult, (string ButtonText, Func<CancellationToken, Task> Action)>? actionFactory = null,
        Func<ModCatalogItemViewModel, CancellationToken, Task>? openDetails = null)
    {
        _openDetails = openDetails;
        _actionFactory = actionFactory;
        _section = section;
        _browserService = browserService ?? throw new ArgumentNullException(nameof(browserService));
        _groupStore = groupStore ?? throw new ArgumentNullException(nameof(groupStore));
        _imageLoader = imageLoader ?? throw new ArgumentNullException(nameof(imageLoader));
        _filterProvider = filterProvider ?? throw new ArgumentNullException(nameof(filterProvider));
        _queryProvider = queryProvider ?? throw new ArgumentNullException(nameof(queryProvider));
    }

    public async ValueTask<CursorPage<ModCatalogItemViewModel>> LoadPageAsync(
        string? cursor,
        int pageSize,
        CancellationToken cancellationToken)
    {
        if (pageSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(pageSize));

        // A malformed or negative cursor throws here rather than yielding an empty page.
        var offset = ParseCursor(cursor);
        // Offset 0 starts a new listing and reloads; a later cursor with nothing cached also loads
        // first, so it is not served from an empty list.
        if (offset == 0 || !HasSnapshot)
            await RefreshSnapshotAsync(cancellationToken);

        return _section == ModCatalogSection.MyModpacks
            ? CreateGroupPage(offset, pageSize)
            : CreateSearchPage(offset, pageSize);
    }

    /// <summary>
    /// Only the snapshot for this instance's fixed section counts.
    /// </summary>
    private bool HasSnapshot => _section == ModCatalogSection.MyModpacks ? _groupSnapshot is not null : _searchSnapshot is not null;

    private async Task RefreshSnapshotAsync(CancellationToken cancellationToken)
    {
        var query = _queryProvider().Trim();
        var filter = _filterProvider();
        if (_section == ModCatalogSection.MyModpacks)
        {
            // Query matching is a case-insensitive substring test on name or description, and a
            // blank query keeps every group that the own-group check lets through.
            var groups = (await _groupStore.GetGroupsAsync(cancellationToken))
                .Where(group => !BuildModsService.IsOwnGroup(group))
                .Where(group => string.IsNullOrWhiteSpace(query)
                    || group.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || group.Description.Contains(query, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(filter.MinecraftVersion))
                groups = groups.Where(group => string.Equals(group.MinecraftVersion, filter.MinecraftVersion, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(filter.Loader))
                groups = groups.Where(group => string.Equals(group.Loader, filter.Loader, StringComparison.OrdinalIgnoreCase));
            _groupSnapshot = ApplyGroupSort(groups, filter.SortMode).ToArray();
            return;
        }

        // PopularMods searches mods; every other non-group section searches modpacks.
        var kind = _section == ModCatalogSection.PopularMods ? LauncherContentType.Mod : LauncherContentType.Modpack;
        var request = new ModSearchRequest(query, kind, filter.MinecraftVersion, filter.Loader, new HashSet<ModSourceKind>(), filter.CategoryId, filter.SortMode switch { ModSortMode.Downloads => ModSearchSort.Downloads, ModSortMode.Rating => ModSearchSort.Rating, ModSortMode.Alphabetical => ModSearchSort.Alphabetical, _ => ModSearchSort.Popularity });
        var outcome = await _browserService.SearchWithNoticesAsync(request, cancellationToken);
        // The service's order is replaced by the local sort, so paging follows the same order as
        // the group path.
        _searchSnapshot = ApplySearchSort(outcome.Results, filter.SortMode).ToArray();
        var notice = outcome.Notices.Count == 0 ? null : string.Join(" ", outcome.Notices);
        // A notice is dismissible only when the CurseForge-not-connected flag is set and there is
        // text to show.
        var dismissible = outcome.CurseForgeNotConnected && notice is not null;
        // Copied to a local so the posted callback runs the handler present now, even if the
        // property is reassigned before the UI thread gets to it.
        var changed = NoticeChanged;
        if (changed is not null)
            Dispatcher.UIThread.Post(() => changed(notice, dismissible));
    }

    private static IEnumerable<ModSearchResult> ApplySearchSort(IEnumerable<ModSearchResult> results, ModSortMode sortMode)
        => sortMode switch
        {
            ModSortMode.Downloads => results.OrderByDescending(result => result.Downloads).ThenBy(result => result.Name, StringComparer.CurrentCultureIgnoreCase),
            ModSortMode.Rating => results.OrderByDescending(result => result.Rating ?? 0).ThenByDescending(result => result.Downloads).ThenBy(result => result.Name, StringComparer.CurrentCultureIgnoreCase),
            ModSortMode.Alphabetical => results.OrderBy(result => result.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => results.OrderByDescending(result => result.IsVerifiedSource).ThenByDescending(result => result.Downloads).ThenBy(result => result.Name, StringComparer.CurrentCultureIgnoreCase)
        };

    private static IEnumerable<ModGroup> ApplyGroupSort(IEnumerable<ModGroup> groups, ModSortMode sortMode)
        => sortMode switch
        {
            ModSortMode.Downloads => groups.OrderByDescending(group => group.Entries.Count).ThenBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase),
            ModSortMode.Popularity or ModSortMode.Rating => groups.OrderByDescending(group => group.CreatedAtUtc).ThenBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase),
            ModSortMode.Alphabetical => groups.OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => groups
        };

    private CursorPage<ModCatalogItemViewModel> CreateSearchPage(int offset, int pageSize)
    {
        var entries = _searchSnapshot ?? Array.Empty<ModSearchResult>();
        var page = entries.Skip(offset).Take(pageSize).ToArray();
        var items = page.Select(entry =>
        {
            // The factory's result is a nullable tuple, so null means no action for this entry.
            var action = _actionFactory?.Invoke(entry);
            return action is null
                ? new ModCatalogItemViewModel(entry, _imageLoader, null, "Установить")
                : new ModCatalogItemViewModel(entry, _imageLoader, action.Value.Action, action.Value.ButtonText);
        }).ToArray();
        var open = _openDetails;
        if (open is not null)
            foreach (var item in items)
                item.ConfigureDetails(token => open(item, token));
        return new CursorPage<ModCatalogItemViewModel>(items, GetNextCursor(offset, page.Length, entries.Count));
    }

    private CursorPage<ModCatalogItemViewModel> CreateGroupPage(int offset, int pageSize)
    {
        var groups = _groupSnapshot ?? Array.Empty<ModGroup>();
        var page = groups.Skip(offset).Take(pageSize).ToArray();
        return new CursorPage<ModCatalogItemViewModel>(page.Select(group =>
        {
            // The same OpenGroup delegate serves as both the item's action and its details
            // handler; with none set, neither is wired.
            var item = new ModCatalogItemViewModel(group, _imageLoader, OpenGroup is { } open ? token => open(group, token) : null);
            if (OpenGroup is { } details)
                item.ConfigureDetails(token => details(group, token));
            return item;
        }).ToArray(), GetNextCursor(offset, page.Length, groups.Count));
    }

    private static string? GetNextCursor(int offset, int loadedCount, int totalCount)
    {
        // Example: offset 40, 20 loaded, total 60 gives 60 ≥ 60, so null ends paging; offset 0, 20
        // loaded, total 45 gives "20".
        var next = offset + loadedCount;
        return next >= totalCount ? null : next.ToString(CultureInfo.InvariantCulture);
    }

    private static int ParseCursor(string? cursor)
    {
        // An empty cursor means the first page, which also triggers a refresh in LoadPageAsync.
        if (string.IsNullOrWhiteSpace(cursor))
            return 0;
        // NumberStyles.None rejects signs, spaces and separators, and values above int.MaxValue
        // fail TryParse, so both also throw.
        if (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var offset) || offset < 0)
            throw new InvalidOperationException(SyneNix.Core.Localization.Loc.F("Некорректный cursor каталога модификаций: '{0}'.", cursor));

        return offset;
    }
}
