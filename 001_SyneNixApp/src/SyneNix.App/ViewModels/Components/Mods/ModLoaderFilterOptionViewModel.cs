/*
 * A single "Any loader" entry or one loader in a filter list. Selecting it passes the option
 * itself to the owner's callback and leaves IsSelected to the owner. A blank loader becomes null
 * and marks the "any" entry. A blank title or null callback throws immediately.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Mods;

/// <summary>
/// One selectable loader facet — "Any loader" (Loader is <see langword="null"/>) or one loader.
/// </summary>
public sealed partial class ModLoaderFilterOptionViewModel : ViewModelBase
{
    private readonly Action<ModLoaderFilterOptionViewModel> _selectAction;

    public ModLoaderFilterOptionViewModel(string? loader, string title, Action<ModLoaderFilterOptionViewModel> selectAction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectAction);

        // Whitespace-only loaders normalize to null, so IsAny is true and the option stands for
        // every loader.
        Loader = string.IsNullOrWhiteSpace(loader) ? null : loader.Trim();
        Title = title.Trim();
        _selectAction = selectAction;
    }

    public string? Loader { get; }

    public string Title { get; }

    public bool IsAny => Loader is null;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [RelayCommand]
    private void Select() => _selectAction(this);
}
