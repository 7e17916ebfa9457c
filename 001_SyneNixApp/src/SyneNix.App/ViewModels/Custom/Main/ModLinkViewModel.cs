/*
 * Holds a titled link for data binding, showing its host name and offering a command that passes
 * the stored Uri to an opener the caller supplies.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SyneNix.App.ViewModels.Custom.Main;

public sealed partial class ModLinkViewModel : ObservableObject
{
    private readonly Uri _url;
    private readonly Func<Uri, Task> _open;

    public ModLinkViewModel(string title, Uri url, Func<Uri, Task> open)
    {
        _url = url;
        _open = open;
        Title = title;
        Host = _url.Host;
    }

    public string Title { get; }

    public string Host { get; }

    /// <summary>
    /// The toolkit generates an OpenCommand property from this method, so views bind to
    /// OpenCommand.
    /// </summary>
    [RelayCommand]
    private Task OpenAsync()
        => _open(_url);
}
