/*
 * Pairs a fixed mod group Id and Title with a selection flag that raises change notifications when
 * toggled.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SyneNix.App.ViewModels.Custom.Main;

public partial class ModGroupChoiceViewModel(Guid id, string title)
    : ObservableObject
{
    public Guid Id { get; } = id;
    public string Title { get; } = title;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
