/*
 * Builds a mods catalog view model for design previews from generated in-memory items instead of a
 * remote catalog. The constructor creates 30 sample mods and 18 sample modpacks and puts them in
 * three tabs. The third tab gets no items. Each tab is backed by an in-memory paged source that
 * reads the header filter and the search query through delegates, so every page load sees their
 * current values. After ConfigureTabs runs, each tab's first load is forced synchronously and the
 * first tab is selected.
 */
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Components.Mods;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.App.DesignViewModels.Components.Mods;
using SyneNix.Core.Models.Mods;
using System.Globalization;
namespace SyneNix.App.DesignViewModels.Custom.Main;
public sealed class DesignModsViewModel : ModsViewModel {
    /// <summary>
    /// One image loader with default options is shared by every generated item.
    /// </summary>
    private readonly ImageLoaderService _imageLoader = new(new ImageLoaderOptions());
    public DesignModsViewModel() {
        Header = new DesignModFilterHeaderViewModel();
        var mods = Enumerable.Range(1, 30).Select(index => CreateMod(index, LauncherContentType.Mod)).ToArray();
        var modpacks = Enumerable.Range(1, 18).Select(index => CreateMod(index, LauncherContentType.Modpack)).ToArray();
        Tabs.Add(new ModCatalogTabViewModel("popular-mods", "Популярные моды", new DesignModCatalogSource(mods, () => Header.CurrentFilter, () => SearchQuery)));
        Tabs.Add(new ModCatalogTabViewModel("popular-modpacks", "Популярные сборки", new DesignModCatalogSource(modpacks, () => Header.CurrentFilter, () => SearchQuery)));
        Tabs.Add(new ModCatalogTabViewModel("my-modpacks", "Мои сборки", new DesignModCatalogSource([], () => Header.CurrentFilter, () => SearchQuery)));
        ConfigureTabs();
        // The constructor cannot await, so it blocks on each initial load. The design sources
        // below return already-completed ValueTasks.
        foreach (var tab in Tabs) tab.EnsureLoadedAsync(CancellationToken.None).GetAwaiter().GetResult();
        SelectedTab = Tabs[0];
    }
    /// <summary>
    /// Every field is derived from the index. Even indexes get Forge and odd ones Fabric. Downloads
    /// are 125000 * index, so index 3 gives 375000. The icon is null when the index is a multiple
    /// of 5. The rating is 4.2 + (index % 7) / 10, so index 6 gives 4.8 and index 7 gives 4.2
    /// again. The category cycles through six entries, so index 7 gets "adventure". The install
    /// action waits 1200 ms and honours cancellation.
    /// </summary>
    private ModCatalogItemViewModel CreateMod(int index, LauncherContentType contentType) {
        var name = contentType == LauncherContentType.Mod ? $"Модификация #{index}" : $"Сборка #{index}";
        string[] categories = ["adventure", "technology", "magic", "storage", "worldgen", "utility"];
        return new(new ModSearchResult(index.ToString(CultureInfo.InvariantCulture), ModSourceKind.Modrinth, contentType, name, "Новые механики, приключения и возможности для совместной игры.", "CalbeTia Community", "1.20.1", index % 2 == 0 ? "Forge" : "Fabric", 125000L * index, "https://modrinth.com", false, true, index % 5 == 0 ? null : "avares://SyneNix.App/Assets/Images/mod_icon.png", 4.2 + (index % 7) / 10.0, [categories[(index - 1) % categories.Length]]), _imageLoader, async cancellationToken => await Task.Delay(1200, cancellationToken), "Установить");
    }
    /// <summary>
    /// On every call it filters, sorts and then slices the whole list. The cursor is the offset
    /// into that freshly sorted result.
    /// </summary>
    private sealed class DesignModCatalogSource(IReadOnlyList<ModCatalogItemViewModel> items, Func<ModFilterState> filterProvider, Func<string> queryProvider) : Core.Paging.IPagedTabSource<ModCatalogItemViewModel> {
        public ValueTask<Core.Paging.CursorPage<ModCatalogItemViewModel>> LoadPageAsync(string? cursor, int pageSize, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            var filter = filterProvider();
            var query = queryProvider().Trim();
            IEnumerable<ModCatalogItemViewModel> matches = items;
            if (!string.IsNullOrWhiteSpace(query)) matches = matches.Where(item => item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || item.Description.Contains(query, StringComparison.OrdinalIgnoreCase));
            // The version and loader filters are both substring checks on LoaderAndVersion. A
            // version filter of "1.20" therefore also matches items whose text contains "1.20.1".
            if (!string.IsNullOrWhiteSpace(filter.MinecraftVersion)) matches = matches.Where(item => item.LoaderAndVersion.Contains(filter.MinecraftVersion, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(filter.Loader)) matches = matches.Where(item => item.LoaderAndVersion.Contains(filter.Loader, StringComparison.OrdinalIgnoreCase));
            // Items whose Id starts with "group:" pass the category filter whatever their
            // categories are.
            if (!string.IsNullOrWhiteSpace(filter.CategoryId)) matches = matches.Where(item => item.Id.StartsWith("group:", StringComparison.OrdinalIgnoreCase) || item.Categories.Contains(filter.CategoryId, StringComparer.OrdinalIgnoreCase));
            // Downloads sorts by most downloaded, then by name. Rating treats a missing rating as
            // 0 and breaks ties by downloads. Alphabetical sorts by name in the current culture.
            // Any other mode puts verified sources first, then sorts by downloads.
            matches = filter.SortMode switch {
                ModSortMode.Downloads => matches.OrderByDescending(item => item.Downloads).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase),
                ModSortMode.Rating => matches.OrderByDescending(item => item.RatingValue ?? 0).ThenByDescending(item => item.Downloads),
                ModSortMode.Alphabetical => matches.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase),
                _ => matches.OrderByDescending(item => item.IsVerifiedSource).ThenByDescending(item => item.Downloads)
            };
            var all = matches.ToArray();
            // An empty or whitespace cursor starts at offset 0. With 30 mods and a page size of
            // 20, the first call returns items 0–19 with cursor "20". The second call returns 10
            // items, and next = 30 is not below 30, so the cursor is null and paging ends.
            var start = string.IsNullOrWhiteSpace(cursor) ? 0 : int.Parse(cursor, CultureInfo.InvariantCulture);
            var page = all.Skip(start).Take(pageSize).ToArray();
            var next = start + page.Length;
            return ValueTask.FromResult(new Core.Paging.CursorPage<ModCatalogItemViewModel>(page, next < all.Length ? next.ToString(CultureInfo.InvariantCulture) : null));
        }
    }
}
