/*
 * One sort-mode entry in a menu. Its select command passes the option itself to a callback
 * supplied by the owner, and IsSelected is only set from outside. A blank title or null callback
 * throws at construction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Mods;

/// <summary>
/// One selectable <see cref="ModSortMode"/> option in the mod browser's filter menu.
/// </summary>
public sealed partial class ModSortOptionViewModel : ViewModelBase
{
    private readonly Action<ModSortOptionViewModel> _selectAction;

    public ModSortOptionViewModel(ModSortMode mode, string title, Action<ModSortOptionViewModel> selectAction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectAction);

        Mode = mode;
        Title = title.Trim();
        _selectAction = selectAction;
    }

    public ModSortMode Mode { get; }

    public string Title { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Forwards to the owner without changing IsSelected itself.
    /// </summary>
    [RelayCommand]
    private void Select() => _selectAction(this);
}
