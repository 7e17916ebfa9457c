using SyneNix.App.ViewModels.Components.Profile;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SyneNix.App.DesignViewModels.Components.Profile;

public class DesignProfileMenuViewModel : ProfileMenuViewModel
{
    public DesignProfileMenuViewModel()
    {
        Avalonia.Media.Imaging.Bitmap? stream = null;
        try
        {
            stream = new Bitmap(AssetLoader.Open(new Uri("avares://SyneNix.App/Assets/Images/test-avatar.png")));
        }
        catch {}
        
        SetUser(
            "DemoPlayer",
            "demoplayer@launcher.example",
            "Онлайн",
            true,
            stream
        );
    }
}
