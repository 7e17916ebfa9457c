/*
 * One tag choice in the filter bar. Its generated SelectCommand hands this instance to the owner's
 * callback, which decides IsSelected for every tag. A blank id is stored as null, which marks the
 * "all" entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Servers;

public sealed partial class ServerFilterTagViewModel : ViewModelBase
{
    private readonly Action<ServerFilterTagViewModel> _selectAction;

    public ServerFilterTagViewModel(string? id, string title, Action<ServerFilterTagViewModel> selectAction)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectAction);

        // Whitespace-only ids count as null too, so such a tag reports IsAll.
        Id = string.IsNullOrWhiteSpace(id) ? null : id.Trim();
        Title = title.Trim();
        _selectAction = selectAction;
    }

    public string? Id { get; }

    public string Title { get; }

    public bool IsAll => Id is null;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [RelayCommand]
    private void Select()
    {
        _selectAction(this);
    }
}
