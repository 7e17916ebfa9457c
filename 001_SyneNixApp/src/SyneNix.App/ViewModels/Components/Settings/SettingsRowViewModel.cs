/*
 * Abstract base for settings rows that gives every row a bindable title and description, both
 * starting empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Settings;

public abstract partial class SettingsRowViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial string Title { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Description { get; set; } = string.Empty;
}
