/*
 * A single "All categories" entry or one category in a filter list. Its select command hands the
 * option itself to the owner's callback, so the owner decides what selection means. A blank id
 * becomes null and marks the "any" entry, and a blank title or null callback throws at
 * construction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Mods;

/// <summary>
/// One selectable category facet — "All categories" (<see cref="Id"/> is <see langword="null"/>) or one category.
/// </summary>
public sealed partial class ModCategoryFilterOptionViewModel : ViewModelBase
{
    private readonly Action<ModCategoryFilterOptionViewModel> _selectAction;

    public ModCategoryFilterOptionViewModel(string? id, string title, Action<ModCategoryFilterOptionViewModel> selectAction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectAction);

        // Whitespace-only ids collapse to null, so they become the "All categories" entry and
        // IsAny turns true.
        Id = string.IsNullOrWhiteSpace(id) ? null : id.Trim();
        Title = title.Trim();
        _selectAction = selectAction;
    }

    public string? Id { get; }

    public string Title { get; }

    public bool IsAny => Id is null;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [RelayCommand]
    private void Select() => _selectAction(this);
}
