/*
 * Design-time profile menu that fills fixed user data and an avatar loaded from an app asset.
 */
using SyneNix.App.ViewModels.Components.Profile;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SyneNix.App.DesignViewModels.Components.Profile;

public class DesignProfileMenuViewModel : ProfileMenuViewModel
{
    public DesignProfileMenuViewModel()
    {
        Avalonia.Media.Imaging.Bitmap? avatar = null;
        try
        {
            // If loading fails, the empty catch leaves avatar null, and SetUser receives null.
            avatar = new Bitmap(AssetLoader.Open(new Uri("avares://SyneNix.App/Assets/Images/test-avatar.png")));
        }
        catch {}
        
        SetUser(
            "DemoPlayer",
            "demoplayer@launcher.example",
            "Онлайн",
            true,
            avatar
        );
    }
}
