/*
 * Serves a server catalog tab one page at a time. The first page fetches the catalog and the
 * favorites, filters and sorts them into an array snapshot, and later pages slice that snapshot at
 * an offset carried in the string cursor. Each entry becomes a card view model wired with
 * callbacks for toggling the favorite, opening details and connecting, which run later when the
 * card invokes them. The favorite set is shared state that CreateItem reads to mark cards, so it
 * is refreshed before cards are built. FindAsync builds a single card outside the paging path.
 */
using System.Globalization;
using SyneNix.Core.Localization;
using SyneNix.Core.Services.Catalog;
using SyneNix.Core.Services.Servers;
using SyneNix.Core.Services.Launching;
using SyneNix.Core.Models.Catalog;
using SyneNix.App.Core.Paging;
using SyneNix.App.Services.Images;
using SyneNix.App.Services.Launching;
using SyneNix.App.ViewModels.Components.Servers;

namespace SyneNix.App.Services.Catalog;

public sealed class ServerCatalogPagedSource : IPagedTabSource<ServerCatalogItemViewModel>
{
    /// <summary>
    /// Tags recognized as a loader: CreateItem shows the first tag matching one of these, ignoring
    /// case, or "Minecraft" when none matches.
    /// </summary>
    private static readonly string[] LoaderNames = ["Fabric", "Forge", "NeoForge", "Quilt", "Paper", "Purpur", "Spigot", "Vanilla"];
    private readonly ServerCatalogSection _section;
    private readonly ICatalogService _catalogService;
    private readonly IFavoriteServerStore _favoriteStore;
    private readonly IImageLoaderService _imageLoader;
    private readonly Func<ServerFilterState> _filterProvider;
    private readonly Func<string> _queryProvider;
    private readonly IServerConnectService? _connectService;
    private readonly GameSessionCoordinator? _gameSessions;
    private readonly Func<ServerCatalogItemViewModel, CancellationToken, Task>? _openDetails;
    /// <summary>
    /// Filtered, sorted result of the last rebuild. Later pages read from it, so filter or query
    /// changes only take effect when paging restarts at offset 0.
    /// </summary>
    private IReadOnlyList<ServerEntry>? _snapshot;
    /// <summary>
    /// Favorite ids as of the latest snapshot load or FindAsync call; CreateItem checks membership
    /// here to set each card's initial flag.
    /// </summary>
    private IReadOnlySet<string> _favorites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The section, connect service, session coordinator and details callback may be omitted. The
    /// remaining dependencies must be non-null, or the constructor throws ArgumentNullException.
    /// </summary>
    public ServerCatalogPagedSource(
        ServerCatalogSection section,
        ICatalogService catalogService,
        IFavoriteServerStore favoriteStore,
        IImageLoaderService imageLoader,
        Func<ServerFilterState> filterProvider,
        Func<string> queryProvider,
        IServerConnectService? connectService = null,
        GameSessionCoordinator? gameSessions = null,
        Func<ServerCatalogItemViewModel, CancellationToken, Task>? openDetails = null)
    {
        _openDetails = openDetails;
        _connectService = connectService;
        _gameSessions = gameSessions;
        _section = section;
        _catalogService = catalogService ?? throw new ArgumentNullException(nameof(catalogService));
        _favoriteStore = favoriteStore ?? throw new ArgumentNullException(nameof(favoriteStore));
        _imageLoader = imageLoader ?? throw new ArgumentNullException(nameof(imageLoader));
        _filterProvider = filterProvider ?? throw new ArgumentNullException(nameof(filterProvider));
        _queryProvider = queryProvider ?? throw new ArgumentNullException(nameof(queryProvider));
    }

    public async ValueTask<CursorPage<ServerCatalogItemViewModel>> LoadPageAsync(string? cursor, int pageSize, CancellationToken cancellationToken)
    {
        if (pageSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        }

        // A blank cursor means offset 0, which always rebuilds the snapshot. The null check also
        // rebuilds when a nonzero cursor arrives before any first load.
        int offset = ParseCursor(cursor);
        if (offset == 0 || _snapshot is null)
        {
            _snapshot = await LoadFilteredSnapshotAsync(cancellationToken);
        }

        // Example: a 45-item snapshot with pageSize 20 is read at offsets 0, 20 and 40. The last
        // call returns 5 items and next becomes 45, which is not below Count, so nextCursor is
        // null and paging ends.
        ServerEntry[] servers = _snapshot.Skip(offset).Take(pageSize).ToArray();
        var items = servers.Select(CreateItem).ToArray();
        int next = offset + servers.Length;
        string? nextCursor = next < _snapshot.Count
            ? next.ToString(CultureInfo.InvariantCulture)
            : null;
        return new CursorPage<ServerCatalogItemViewModel>(items, nextCursor);
    }

    private async Task<IReadOnlyList<ServerEntry>> LoadFilteredSnapshotAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<ServerEntry> servers = await _catalogService.GetServersAsync(cancellationToken);
        ServerFilterState filter = _filterProvider();
        string query = _queryProvider().Trim();
        // Stored in the field so that cards built later during paging are marked with the same
        // favorites used by the Favorites section filter.
        IReadOnlySet<string> favorites = await _favoriteStore.GetFavoriteServerIdsAsync(cancellationToken);
        _favorites = favorites;

        IEnumerable<ServerEntry> filtered = servers;

        // Favorites keeps only ids in the fetched set. CalbeTia keeps servers that require FtAuth
        // or carry a tag containing "calbetia" in any case. Any other section keeps everything.
        filtered = _section switch
        {
            ServerCatalogSection.Favorites => filtered.Where(server => favorites.Contains(server.Id)),
            ServerCatalogSection.CalbeTia => filtered.Where(server => server.RequiresFtAuth || server.Tags.Any(tag => tag.Contains("calbetia", StringComparison.OrdinalIgnoreCase))),
            _ => filtered
        };

        if (!string.IsNullOrWhiteSpace(filter.TagId))
        {
            filtered = filtered.Where(server => server.Tags.Any(tag => string.Equals(tag, filter.TagId, StringComparison.OrdinalIgnoreCase)));
        }

        if (!string.IsNullOrWhiteSpace(filter.Version))
        {
            filtered = filtered.Where(server => string.Equals(server.Version, filter.Version, StringComparison.OrdinalIgnoreCase));
        }

        // The trimmed query must appear, ignoring case, as a substring of the name, address,
        // version or any tag; a blank query skips this filter.
        if (!string.IsNullOrWhiteSpace(query))
        {
            filtered = filtered.Where(server =>
                server.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || server.Address.Contains(query, StringComparison.OrdinalIgnoreCase)
                || server.Version.Contains(query, StringComparison.OrdinalIgnoreCase)
                || server.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        // Every mode except Newest breaks ties by name, using the current culture and ignoring
        // case. Ping puts servers without a ping last through int.MaxValue, and a missing rating
        // counts as 0. Newest only reverses the order the catalog service returned.
        filtered = filter.SortMode switch
        {
            ServerSortMode.Ping => filtered.OrderBy(server => server.PingMilliseconds ?? int.MaxValue)
                .ThenBy(server => server.Name, StringComparer.CurrentCultureIgnoreCase),
            ServerSortMode.OnlinePlayers or ServerSortMode.Popularity => filtered.OrderByDescending(server => server.Online)
                .ThenBy(server => server.Name, StringComparer.CurrentCultureIgnoreCase),
            ServerSortMode.Rating => filtered.OrderByDescending(server => server.Rating ?? 0)
                .ThenBy(server => server.Name, StringComparer.CurrentCultureIgnoreCase),
            ServerSortMode.Newest => filtered.Reverse(),
            _ => filtered.OrderBy(server => server.Name, StringComparer.CurrentCultureIgnoreCase)
        };

        // Materializing runs the deferred filter chain once, so later pages slice a fixed array
        // instead of re-running the lambdas.
        return filtered.ToArray();
    }

    public async Task<ServerCatalogItemViewModel?> FindAsync(string serverId, CancellationToken cancellationToken)
    {
        IReadOnlyList<ServerEntry> servers = await _catalogService.GetServersAsync(cancellationToken);
        // The id must match exactly, case-sensitive, and the search covers the whole catalog,
        // ignoring the section, filters and query.
        var found = servers.FirstOrDefault(server => string.Equals(server.Id, serverId, StringComparison.Ordinal));
        if (found is null)
        {
            return null;
        }

        // Refreshed before building so the card's favorite flag reflects the store now.
        _favorites = await _favoriteStore.GetFavoriteServerIdsAsync(cancellationToken);
        return CreateItem(found);
    }

    private ServerCatalogItemViewModel CreateItem(ServerEntry server)
    {
        string loader = server.Tags.FirstOrDefault(tag => LoaderNames.Contains(tag, StringComparer.OrdinalIgnoreCase)) ?? "Minecraft";
        string description = !string.IsNullOrWhiteSpace(server.Description)
            ? server.Description
            : server.RequiresFtAuth
                ? Loc.T("Сервер сообщества CalbeTia. Войдите в аккаунт лаунчера перед подключением.")
                : Loc.T("Открытый сервер для совместной игры, новых знакомств и приключений.");
        var bannerUri = Uri.TryCreate(server.BannerUrl, UriKind.Absolute, out var parsed)
            ? parsed
            : null;

        // Declared before construction so the connect and details lambdas can capture the
        // variable; they dereference it only when invoked, after the constructor has assigned it.
        // A connect callback exists only when the entry has a Game and a connect service was
        // supplied; otherwise null is passed.
        ServerCatalogItemViewModel? card = null;
        card = new ServerCatalogItemViewModel(
            server.Id, server.Name, description,
            server.Version, loader, server.Online, Math.Max(0, server.Slots), server.PingMilliseconds,
            server.IsOnline, _imageLoader, bannerUri,
            server.Game is not null && _connectService is not null
                ? cancellationToken => ConnectAsync(server, card!, cancellationToken)
                : null,
            server.Game);
        card.ConfigureFavorite(_favorites.Contains(server.Id),
            (item, token) => ToggleFavoriteAsync(server.Id, item, token));
        card.Entry = server;
        if (_openDetails is not null)
        {
            card.ConfigureDetails(token => _openDetails(card, token));
        }

        return card;
    }

    private async Task ToggleFavoriteAsync(string serverId, ServerCardViewModel card, CancellationToken cancellationToken)
    {
        // The new value is the inverse of the card's current flag. The card changes only after the
        // store write completes, so if SetFavoriteAsync throws, the card keeps its old state.
        bool next = !card.IsFavorite;
        await _favoriteStore.SetFavoriteAsync(serverId, next, cancellationToken);
        card.SetFavorite(next);
    }

    private async Task ConnectAsync(ServerEntry server, ServerCatalogItemViewModel card, CancellationToken cancellationToken)
    {
        // Progress<T> posts each report through the synchronization context captured here at
        // creation, forwarding the step message to the card.
        var progress = new Progress<ServerConnectProgress>(step => card.ReportConnectProgress(step.Message));
        ServerConnectResult result = await _connectService!.ConnectAsync(server.Id, progress, cancellationToken);
        if (!result.Success)
        {
            // A failed result becomes an exception carrying the service message, or a localized
            // fallback when that is null, plus the recovery folder, so the card's connect callback
            // observes failure as a thrown error.
            throw new ServerConnectFailedException(result.Message ?? Loc.T("Подключиться не получилось."), result.RecoveryFolder);
        }

        // The launched game is handed to the session coordinator only when one was supplied and
        // the result includes a game exit; the server name fills two of its arguments.
        if (_gameSessions is not null && result.GameExit is not null)
        {
            _gameSessions.AttachAsync(server.Name, result.GameExit, result.Log, server.Name);
        }
    }

    private static int ParseCursor(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor))
        {
            return 0;
        }
        // NumberStyles.None accepts digits only, so "-5", " 20" and "1,000" fail, as does any
        // value too large for int, and each failure raises InvalidOperationException.
        if (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out int offset) || offset < 0)
        {
            throw new InvalidOperationException(Loc.F("Некорректный cursor каталога серверов: '{0}'.", cursor));
        }

        return offset;
    }
}
