using SyneNix.App.ViewModels.Components.Mods;

namespace SyneNix.App.DesignViewModels.Components.Mods;

/// <summary>
/// Exists only as a design-time type and adds nothing to the base.
/// </summary>
public sealed class DesignModFilterHeaderViewModel : ModFilterHeaderViewModel
{
    // Дизайн-вью модель не требует дополнительной логики слоя сервисов.
    public DesignModFilterHeaderViewModel()
    {
    }
}
