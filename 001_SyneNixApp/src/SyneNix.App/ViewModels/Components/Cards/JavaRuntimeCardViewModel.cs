/*
 * Holds the name, vendor and path text for a Java runtime card as generated observable properties,
 * and exposes Validate and Select commands for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Cards;

public partial class JavaRuntimeCardViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _vendor = string.Empty;

    [ObservableProperty]
    private string _path = string.Empty;

    [RelayCommand]
    private void Validate()
    {
    }

    [RelayCommand]
    private void Select()
    {
    }
}
