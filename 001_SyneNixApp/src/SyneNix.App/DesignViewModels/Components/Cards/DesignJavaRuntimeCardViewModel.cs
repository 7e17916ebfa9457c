/*
 * Design-time Java runtime card with a fixed name, vendor and path for previews.
 */
using SyneNix.App.ViewModels.Components.Cards;

namespace SyneNix.App.DesignViewModels.Components.Cards;

public class DesignJavaRuntimeCardViewModel : JavaRuntimeCardViewModel
{
    public DesignJavaRuntimeCardViewModel()
    {
        Name = "Java Runtime 21";
        Vendor = "Vendor";
        Path = "/usr/local/share/java";
    }
}
