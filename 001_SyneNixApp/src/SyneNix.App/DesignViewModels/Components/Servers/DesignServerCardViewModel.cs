/*
 * Design-time server card that shares one static ImageLoaderService. It sets fixed server data and
 * a do-nothing connect handler, then starts loading the banner from an app asset.
 */
using System;
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Components.Servers;

namespace SyneNix.App.DesignViewModels.Components.Servers;
public sealed class DesignServerCardViewModel : ServerCardViewModel
{
    private static readonly ImageLoaderService DesignImageLoader = new(new ImageLoaderOptions());

    public DesignServerCardViewModel()
        : base(DesignImageLoader)
    {
        SetServerData(
            name: "CalbeTia SMP",
            description: "Сервер для игры с друзьями, событиями и активным сообществом.",
            metaText: "Forge · 1.20.4",
            onlinePlayers: 12,
            maxPlayers: 100,
            pingMilliseconds: 49,
            isOnline: true);

        SetActions(
            connectHandler: _ => Task.CompletedTask);

        // The task is discarded, so the banner appears only once the load completes.
        _ = LoadBannerAsync(new Uri("avares://SyneNix.App/Assets/Images/server_board_small.png"));
    }
}
