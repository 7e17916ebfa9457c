/*
 * Design-time popular-server list that adds five fixed entries, gives each one the same banner
 * asset and sets a do-nothing launch handler. Auto-advance is turned off first. Each AddServer
 * call returns the entry it created, which is then passed to SetDesignImage.
 */
using System;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SyneNix.App.ViewModels.Components.Servers;

namespace SyneNix.App.DesignViewModels.Components.Servers;

public sealed class DesignServerPopularListViewModel : ServerPopularListViewModel
{
    public DesignServerPopularListViewModel()
        : base(null)
    {
        // Turned off so the list does not move between entries on its own in previews.
        IsAutoAdvanceEnabled = false;

        // Of the two booleans near the end of each call, the second is true only for this first
        // entry. The other four entries pass false.
        var calbetia = AddServer(
            "calbetia",
            "CalbeTia Modpack v2.3",
            "Основная сборка CalbeTia с квестами, технологиями и новыми мирами.",
            "1.20.4",
            "Fabric",
            "147 игроков", "49 мс", true, true, "Запуск");

        var skyFactory = AddServer(
            "skyfactory",
            "SkyFactory 5",
            "Развитие на летающем острове, автоматизация и сложные производственные цепочки.",
            "1.20.1",
            "Forge",
            "140 игроков", "56 мс", true, false, "Запуск");

        var vanilla = AddServer(
            "vanilla",
            "Vanilla+",
            "Классическое выживание с улучшенным миром и дополнительными возможностями.",
            "1.21.1",
            "Fabric",
            "190 игроков", "42 мс", true, false, "Запуск");

        var hyPixel = AddServer(
            "hypixel",
            "HyPixel",
            "Мини-игры, соревнования, рейтинги и регулярные сезонные события.",
            "1.20.4",
            "Paper",
            "162 игрока", "71 мс", true, false, "Запуск");

        var minePlay = AddServer(
            "mineplay",
            "MinePlay",
            "PvP, командные режимы и быстрые игровые сессии.",
            "1.20.4",
            "Paper",
            "68 игроков", "63 мс", true, false, "Запуск");

        // Each entry loads the banner separately, so a failure marks only that entry's
        // BannerImage.
        SetDesignImage(calbetia);
        SetDesignImage(skyFactory);
        SetDesignImage(vanilla);
        SetDesignImage(hyPixel);
        SetDesignImage(minePlay);

        // Both handler arguments are ignored, and launching completes at once.
        SetLaunchHandler((_, _) => Task.CompletedTask);
    }

    /// <summary>
    /// Opens a new asset stream for each call and disposes it after building the Bitmap.
    /// </summary>
    private static void SetDesignImage(ServerPopularElementViewModel server)
    {
        try
        {
            var uri = new Uri("avares://SyneNix.App/Assets/Images/server_board.png");

            using var stream = AssetLoader.Open(uri);
            var bitmap = new Bitmap(stream);
            server.BannerImage.SetSource(bitmap, true, uri);
        }
        catch (Exception ex)
        {
            server.BannerImage.SetFailure(ex.Message, "design_server_banner_error");
        }
    }
}
