/*
 * Design-time latest-launch view model with a fixed title, type and time. It loads a cover image
 * from an app asset.
 */
using System;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Components.Profile;

namespace SyneNix.App.DesignViewModels.Components.Profile;
public sealed class DesignProfileLatestLaunchViewModel : ProfileLatestLaunchViewModel
{
    public DesignProfileLatestLaunchViewModel()
    {
        Update(
            "SkyFactory 3",
            ProfileLatestLaunchType.Modpack,
            ProfileLatestLaunchTime.Yesterday);

        try
        {
            var uri = new Uri("avares://SyneNix.App/Assets/Images/server_board_small.png");

            // The stream is disposed when the try block ends, after the Bitmap has been built from
            // it.
            using var stream = AssetLoader.Open(uri);
            var bitmap = new Bitmap(stream);
            CoverImage.SetSource(bitmap, true, uri);
        }
        catch (Exception ex)
        {
            // Any failure to open or decode the asset goes through SetFailure with its message and
            // a fixed code, so the constructor does not throw.
            CoverImage.SetFailure(ex.Message, "design_asset_error");
        }
    }
}
