using SyneNix.App.ViewModels.Components.Servers;

namespace SyneNix.App.DesignViewModels.Components.Servers;

/// <summary>
/// Exists only as a design-time type and adds nothing to the base.
/// </summary>
public sealed class DesignServerFilterHeaderViewModel : ServerFilterHeaderViewModel
{
    // Дизайн-вью модель не требует дополнительной логики слоя сервисов.
    public DesignServerFilterHeaderViewModel()
    {
    }
}
