/*
 * Design-time settings row with a fixed title and description, an IsEnabled flag that starts true
 * and an empty Execute command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.ViewModels.Components.Settings;

namespace SyneNix.App.DesignViewModels.Components.Settings;

public partial class DesignSettingsRowViewModel : SettingsRowViewModel
{
    /// <summary>
    /// The toolkit generates an IsEnabled property with change notification from this field.
    /// </summary>
    [ObservableProperty]
    private bool isEnabled = true;

    public DesignSettingsRowViewModel()
    {
        Title = "Design Settings";
        Description = "Design settings description";
    }

    [RelayCommand]
    private void Execute()
    {
    }
}
