/*
 * Builds a servers catalog view model for design previews from generated in-memory servers. Each
 * of three tabs gets 24 servers whose ids and names come from a per-tab prefix. Each tab's source
 * reads the current header filter and search query through delegates at load time. After
 * ConfigureTabs runs, each tab's first page is loaded synchronously and the second tab is
 * selected. The paging cursor is the invariant string form of an integer offset.
 */
using SyneNix.App.Core.Paging;
using SyneNix.App.DesignViewModels.Components.Servers;
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Components.Servers;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Core.Models.Catalog;
using System.Globalization;
namespace SyneNix.App.DesignViewModels.Custom.Main;
public sealed class DesignServersViewModel : ServersViewModel {
    /// <summary>
    /// One image loader with default options is shared by all generated servers.
    /// </summary>
    private readonly ImageLoaderService _imageLoader = new(new ImageLoaderOptions());
    public DesignServersViewModel() {
        Header = new DesignServerFilterHeaderViewModel();
        Tabs.Add(CreateTab("my-servers", "Мои серверы", "mine", "Мой сервер"));
        Tabs.Add(CreateTab("popular-servers", "Популярные серверы", "popular", "Популярный сервер"));
        Tabs.Add(CreateTab("calbetia-servers", "CalbeTia серверы", "calbetia", "CalbeTia"));
        ConfigureTabs();
        // This blocks on each initial load because a constructor cannot await. The sources below
        // complete synchronously.
        foreach (var tab in Tabs) tab.EnsureLoadedAsync(CancellationToken.None).GetAwaiter().GetResult();
        // Index 1 is the popular-servers tab, so previews open there.
        SelectedTab = Tabs[1];
    }
    private ServerCatalogTabViewModel CreateTab(string id, string title, string itemIdPrefix, string itemNamePrefix) {
        var items = Enumerable.Range(1, 24)
            .Select(index => CreateServer(itemIdPrefix, itemNamePrefix, index))
            .ToArray();
        return new(id, title, new DesignServerCatalogSource(items, () => Header.CurrentFilter, () => SearchQuery));
    }
    /// <summary>
    /// Properties cycle by index. For index 6: version is versions[5 % 4] = "1.20.4" and loader is
    /// "Forge". Online is 8 + 18 = 26 and max is 200 because 6 % 3 == 0. Banner is null because 6 %
    /// 6 == 0. Online is capped at max, and only index 4 passes false for the flag after 28 + index
    /// * 2. The join action waits 700 ms and honours cancellation.
    /// </summary>
    private ServerCatalogItemViewModel CreateServer(string idPrefix, string namePrefix, int index) {
        string[] versions = ["1.21.1", "1.20.4", "1.20.1", "1.19.4"];
        string[] loaders = ["Fabric", "Forge", "Paper", "Vanilla"];
        var version = versions[(index - 1) % versions.Length];
        var loader = loaders[(index - 1) % loaders.Length];
        var onlinePlayers = 8 + index * 3;
        var maxPlayers = index % 3 == 0 ? 200 : 100;
        Uri? banner = index % 6 == 0 ? null : new("avares://SyneNix.App/Assets/Images/server_board_small.png");
        return new ServerCatalogItemViewModel(idPrefix + "-" + index.ToString(CultureInfo.InvariantCulture), $"{namePrefix} #{index}", "Сервер для игры с друзьями, событиями, квестами и активным сообществом.", version, loader, Math.Min(onlinePlayers, maxPlayers), maxPlayers, 28 + index * 2, index != 4, _imageLoader, banner, async cancellationToken => await Task.Delay(700, cancellationToken));
    }
    /// <summary>
    /// It filters, sorts and slices the full list on every call, using an integer-offset cursor.
    /// </summary>
    private sealed class DesignServerCatalogSource(IReadOnlyList<ServerCatalogItemViewModel> items, Func<ServerFilterState> filterProvider, Func<string> queryProvider) : IPagedTabSource<ServerCatalogItemViewModel> {
        public ValueTask<CursorPage<ServerCatalogItemViewModel>> LoadPageAsync(string? cursor, int pageSize, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            var filter = filterProvider();
            var query = queryProvider().Trim();
            IEnumerable<ServerCatalogItemViewModel> matches = items;
            // The search text can match the name, description, version or loader name, ignoring
            // case.
            if (!string.IsNullOrWhiteSpace(query)) matches = matches.Where(item => item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || item.Description.Contains(query, StringComparison.OrdinalIgnoreCase) || item.Version.Contains(query, StringComparison.OrdinalIgnoreCase) || item.LoaderName.Contains(query, StringComparison.OrdinalIgnoreCase));
            // Unlike the query, the version filter needs an exact match, ignoring case.
            if (!string.IsNullOrWhiteSpace(filter.Version)) matches = matches.Where(item => string.Equals(item.Version, filter.Version, StringComparison.OrdinalIgnoreCase));
            // OnlinePlayers and Popularity both sort by online count, descending. Newest reverses
            // generation order, so the highest index comes first. Any other mode sorts by ping
            // ascending, with missing pings last through int.MaxValue.
            matches = filter.SortMode switch { ServerSortMode.OnlinePlayers or ServerSortMode.Popularity => matches.OrderByDescending(item => item.OnlinePlayers), ServerSortMode.Newest => matches.Reverse(), _ => matches.OrderBy(item => item.PingMilliseconds ?? int.MaxValue) };
            var all = matches.ToArray();
            // With 24 servers and a page size of 10, the cursors go null → "10" → "20". The last
            // page holds 4 items and returns a null cursor.
            var start = ParseCursor(cursor);
            var page = all.Skip(start).Take(pageSize).ToArray();
            var next = start + page.Length;
            return ValueTask.FromResult(new CursorPage<ServerCatalogItemViewModel>(page, next < all.Length ? next.ToString(CultureInfo.InvariantCulture) : null));
        }
        /// <summary>
        /// An empty cursor means offset 0. Because of NumberStyles.None, any text with a sign,
        /// whitespace or non-digits fails to parse, and such cursors raise
        /// InvalidOperationException instead of restarting paging.
        /// </summary>
        private static int ParseCursor(string? cursor) {
            if (string.IsNullOrWhiteSpace(cursor)) return 0;
            if (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 0) throw new InvalidOperationException($"Некорректный design cursor: '{cursor}'.");
            return value;
        }
    }
}
