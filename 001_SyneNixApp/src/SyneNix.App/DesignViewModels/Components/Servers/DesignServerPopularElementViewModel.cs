/*
 * Design-time popular-server element with fixed server data, marked as selected. Its banner bitmap
 * is loaded straight from an app asset.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SyneNix.App.ViewModels.Components.Servers;

namespace SyneNix.App.DesignViewModels.Components.Servers;

public sealed class DesignServerPopularElementViewModel : ServerPopularElementViewModel
{
    /// <summary>
    /// Passes null to the base constructor; the banner is set directly below instead.
    /// </summary>
    public DesignServerPopularElementViewModel()
        : base(null)
    {
        SetServerData(
            "calbetia-smp",
            "CalbeTia SMP",
            "Основной сервер CalbeTia с модами, событиями и общей экономикой.",
            "1.20.4",
            "Fabric",
            "140 игроков",
            "49 мс",
            true,
            "Запуск");
        SetSelected(true);
        SetDesignImage();
    }

    /// <summary>
    /// Builds a Bitmap from the asset and hands it to BannerImage. A failure is recorded through
    /// SetFailure instead of being thrown.
    /// </summary>
    private void SetDesignImage()
    {
        try
        {
            var uri = new Uri("avares://SyneNix.App/Assets/Images/server_board.png");

            using var stream = AssetLoader.Open(uri);
            var bitmap = new Bitmap(stream);
            
            BannerImage.SetSource(bitmap, true, uri);
        }
        catch (Exception ex)
        {
            BannerImage.SetFailure(ex.Message, "design_server_banner_error");
        }
    }
}
