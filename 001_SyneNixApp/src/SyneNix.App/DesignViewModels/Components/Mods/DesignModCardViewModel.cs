/*
 * Design-time mod card that shares one static ImageLoaderService built with default options. The
 * constructor fills the text fields, sets a do-nothing action handler and starts loading the icon
 * from an app asset.
 */
using System;
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Components.Mods;

namespace SyneNix.App.DesignViewModels.Components.Mods;

public sealed class DesignModCardViewModel : ModCardViewModel
{
    private static readonly ImageLoaderService DesignImageLoader = new(new ImageLoaderOptions());

    public DesignModCardViewModel()
        : base(DesignImageLoader)
    {
        SetData(
            "Create Mod",
            "Fabric · 1.20.1",
            "Механизмы, автоматизация и простор для самых смелых построек.",
            "2,4 млн",
            "4,8",
            "Установить");

        SetActions(
            actionHandler: static _ => Task.CompletedTask);

        // The returned task is discarded, so the constructor returns before the icon finishes
        // loading.
        _ = LoadIconAsync(new Uri("avares://SyneNix.App/Assets/Images/mod_icon.png"));
    }
}
