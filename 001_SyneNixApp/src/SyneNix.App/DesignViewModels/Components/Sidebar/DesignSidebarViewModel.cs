/*
 * Builds a sidebar view model for design-time previews from a design profile menu, a new
 * navigation service and a pin service seeded with one build pin and one server pin, with the
 * sidebar starting closed.
 */
using SyneNix.App.ViewModels.Components.Sidebar;
using SyneNix.App.DesignViewModels.Components.Profile;
using SyneNix.App.Services.Sidebar;
namespace SyneNix.App.DesignViewModels.Components.Sidebar;
public sealed class DesignSidebarViewModel : SidebarViewModel {
    public DesignSidebarViewModel() : base(new DesignProfileMenuViewModel(), new SidebarNavigationService(), PreviewPins()) {
        IsOpen = false;
    }
    private static SidebarPinService PreviewPins() {
        var service = new SidebarPinService(null, null);
        // Each pin is awaited synchronously because this helper feeds the base constructor call,
        // where awaiting is not possible.
        service.PinAsync(SidebarPinKind.Build, "6d1f5b0e-3c2a-4f53-9a0e-0f1e2d3c4b01", "SkyFactory 5").GetAwaiter().GetResult();
        service.PinAsync(SidebarPinKind.Server, "ft-minigames", "Мини-игры").GetAwaiter().GetResult();
        return service;
    }
}
