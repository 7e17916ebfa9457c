/*
 * One sort choice in the filter bar, pairing a ServerSortMode with a trimmed title. Its generated
 * SelectCommand passes this instance to the owner's callback. The owner sets IsSelected on every
 * option and publishes the new sort.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Servers;

public sealed partial class ServerSortOptionViewModel : ViewModelBase
{
    private readonly Action<ServerSortOptionViewModel> _selectAction;

    public ServerSortOptionViewModel(
        ServerSortMode mode,
        string title,
        Action<ServerSortOptionViewModel> selectAction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectAction);

        Mode = mode;
        Title = title.Trim();
        _selectAction = selectAction;
    }

    public ServerSortMode Mode { get; }

    public string Title { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [RelayCommand]
    private void Select()
    {
        _selectAction(this);
    }
}
