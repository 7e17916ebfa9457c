/*
 * Wraps one catalog skin or cape item for display. The text fields pass straight through from the
 * item, while Preview and IsSelected are observable state set from outside. Selecting it hands the
 * item to its owning AppearanceViewModel's ApplyCatalogItemAsync.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Core.Services.Appearance;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>A skin or cape from the CalbeTia catalog on the Skin page.</summary>
public sealed partial class AppearanceCatalogItemViewModel(AppearanceCatalogItem item, AppearanceViewModel owner) : ObservableObject
{
    public string Slot => item.Slot;

    public string ContentKey => item.ContentKey;

    public string DisplayName => item.DisplayName;

    public string? PreviewUrl => item.PreviewUrl;

    public string? SkinModel => item.SkinModel;

    [ObservableProperty] public partial Bitmap? Preview { get; set; }

    [ObservableProperty] public partial bool IsSelected { get; set; }

    [RelayCommand]
    private Task SelectAsync() => owner.ApplyCatalogItemAsync(this);
}
