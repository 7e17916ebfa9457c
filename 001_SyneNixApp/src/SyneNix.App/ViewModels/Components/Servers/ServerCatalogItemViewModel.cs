/*
 * Builds one catalog server card. It checks and trims the identifying text and stores the raw
 * counts. It then composes a meta line and a required-content list, and passes these with the
 * connect handler to the base card. Finally it either starts loading the banner or clears it.
 */
using System.Threading;
using SyneNix.App.ViewModels.Components.Common;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Catalog;
using SyneNix.App.Services.Images;

namespace SyneNix.App.ViewModels.Components.Servers;

public sealed class ServerCatalogItemViewModel : ServerCardViewModel
{
    public string Id { get; private set; } = string.Empty;

    public string Version { get; private set; } = string.Empty;

    public string LoaderName { get; private set; } = string.Empty;

    public ServerCatalogItemViewModel(
        string id,
        string name,
        string description,
        string version,
        string loaderName,
        int onlinePlayers,
        int maxPlayers,
        int? pingMilliseconds,
        bool isOnline,
        IImageLoaderService imageLoader,
        Uri? bannerUri = null,
        Func<CancellationToken, Task>? connectHandler = null,
        ServerGame? game = null)
        : base(imageLoader)
    {
        // Game must be assigned before Initialize runs, because Initialize reads Game.Content for
        // the mod count and the content list.
        Game = game;
        Initialize(id, name, description, version, loaderName, onlinePlayers, maxPlayers, pingMilliseconds, isOnline, bannerUri, connectHandler);
    }

    /// <summary>
    /// This constructor uses the base's parameterless constructor and cannot set the get-only Game.
    /// Game therefore stays null, so these cards show no mod count and an empty
    /// RequiredContentText.
    /// </summary>
    public ServerCatalogItemViewModel(
        string id,
        string name,
        string description,
        string version,
        string loaderName,
        int onlinePlayers,
        int maxPlayers,
        int? pingMilliseconds,
        bool isOnline,
        Uri? bannerUri = null,
        Func<CancellationToken, Task>? connectHandler = null)
    {
        Initialize(id, name, description, version, loaderName, onlinePlayers, maxPlayers, pingMilliseconds, isOnline, bannerUri, connectHandler);
    }

    public ServerEntry? Entry { get; set; }
    public int OnlinePlayers { get; private set; }

    public int MaxPlayers { get; private set; }

    public int? PingMilliseconds { get; private set; }

    public Uri? BannerUri { get; private set; }
    public ServerGame? Game { get; }

    private void Initialize(
        string id,
        string name,
        string description,
        string version,
        string loaderName,
        int onlinePlayers,
        int maxPlayers,
        int? pingMilliseconds,
        bool isOnline,
        Uri? bannerUri,
        Func<CancellationToken, Task>? connectHandler)
    {
        // Only id and name are mandatory. A null version or loader name becomes an empty string.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Id = id.Trim();
        Version = version?.Trim() ?? string.Empty;
        LoaderName = loaderName?.Trim() ?? string.Empty;
        OnlinePlayers = onlinePlayers;
        MaxPlayers = maxPlayers;
        PingMilliseconds = pingMilliseconds;
        BannerUri = bannerUri;
        IReadOnlyList<ServerGameContent> content = Game?.Content ?? [];
        // Blank parts are dropped before joining, so no stray separators appear. For example,
        // loader "Fabric", version "1.20.1" and 3 content items give three parts joined with " ·
        // ". A blank loader and no content leave just "1.20.1".
        IEnumerable<string> metaParts = new[] { LoaderName, Version, content.Count > 0 ? Loc.F("модов: {0}", content.Count) : string.Empty }
            .Where(part => !string.IsNullOrWhiteSpace(part));
        // Each line is a bullet, then DisplayName (or ContentKey when DisplayName is null), then
        // the version. The line is trimmed at the end, so a blank version leaves no trailing
        // space. The localized optional marker is added when Required is false, and the access
        // marker when RequiresDownloadTicket is set.
        RequiredContentText = content.Count == 0
            ? string.Empty
            : Loc.T("Нужно для сервера:\n") + string.Join(
                "\n",
                content.Select(item => ("• " + (item.DisplayName ?? item.ContentKey) + " " + item.Version).TrimEnd()
                    + (item.Required ? string.Empty : Loc.T(" (по желанию)"))
                    + (item.RequiresDownloadTicket ? Loc.T(" — требуется доступ") : string.Empty)));
        SetServerData(
            name,
            description,
            string.Join(" · ", metaParts),
            onlinePlayers,
            maxPlayers,
            pingMilliseconds,
            isOnline);
        SetActions(connectHandler);

        // The banner load is not awaited, so construction stays synchronous.
        if (bannerUri is not null)
        {
            _ = LoadBannerAsync(bannerUri);
            return;
        }

        BannerImage.Clear();
    }
}
