/*
 * Design-time mod card that sets fixed text, download count and rating. It also puts IconImage
 * into its loading state so previews show that state.
 */
using SyneNix.App.ViewModels.Components.Cards;

namespace SyneNix.App.DesignViewModels.Components.Cards;

public sealed class DesignModCardViewModel : ModCardViewModel
{
    public DesignModCardViewModel()
    {
        Name = "Create Mod";
        LoaderAndVersion = "1.0.0";
        Description = "Mod for creating more wonderful creations and buildings! Play and have fun!";
        DownloadCount = "2.4M";
        Rating = "4.8";
        IconImage.SetLoading();
    }
}
