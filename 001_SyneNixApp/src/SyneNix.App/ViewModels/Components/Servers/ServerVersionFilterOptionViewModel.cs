/*
 * One version choice in the filter bar. Its generated SelectCommand passes this instance to the
 * owner's callback, which marks it selected and closes the version menu.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Servers;

public sealed partial class ServerVersionFilterOptionViewModel : ViewModelBase
{
    private readonly Action<ServerVersionFilterOptionViewModel> _selectAction;

    public ServerVersionFilterOptionViewModel(
        string? version,
        string title,
        Action<ServerVersionFilterOptionViewModel> selectAction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectAction);

        // A blank or whitespace version is stored as null, so this option reports IsAny and yields
        // no version restriction in the filter.
        Version = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        Title = title.Trim();
        _selectAction = selectAction;
    }

    public string? Version { get; }

    public string Title { get; }

    public bool IsAny => Version is null;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [RelayCommand]
    private void Select()
    {
        _selectAction(this);
    }
}
