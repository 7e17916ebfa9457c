/*
 * A navigation entry with a fixed id, title, route and icon, plus selection and expanded flags
 * that its owner sets. Invoking the generated OpenCommand passes the item itself and a
 * cancellation token to the callback the owner supplied, so the owner decides what opening does.
 * Init-only unpin and move commands mark a pinned copy, and IsPin reports that.
 */
namespace SyneNix.App.ViewModels.Components.Sidebar;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.Presentation.Mvvm;

/// <summary>Пункт навигации. <c>UnpinCommand</c> не <c>null</c> значит, что пункт закреплённый.</summary>
public sealed partial class SidebarItemViewModel : ViewModelBase
{
    /// <summary>
    /// Supplied by the creator and required non-null. It receives this item, so one shared handler
    /// can serve many items.
    /// </summary>
    private readonly Func<SidebarItemViewModel, CancellationToken, Task> _openAction;

    /// <summary>
    /// Set by the owner to highlight the entry for the current route.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Mirrors the owner's open state; false means compact display.
    /// </summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    public SidebarItemViewModel(
        string id,
        string title,
        string route,
        SidebarIconKind iconKind,
        Func<SidebarItemViewModel, CancellationToken, Task> openAction)
    {
        // Blank or null strings and a null callback are rejected, so Id, Title and Route are never
        // empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(route);
        ArgumentNullException.ThrowIfNull(openAction);
        Id = id;
        Title = title;
        Route = route;
        IconKind = iconKind;
        _openAction = openAction;
    }

    public string Id { get; }
    public string Title { get; }
    public string Route { get; }
    public SidebarIconKind IconKind { get; }

    /// <summary>Открепить. Задан только у закреплённой копии <c>SidebarViewModel</c>.</summary>
    public IRelayCommand? UnpinCommand { get; init; }

    /// <summary>Переместить вверх. Задан только у закреплённой копии <c>SidebarViewModel</c>.</summary>
    public IRelayCommand? MoveUpCommand { get; init; }

    /// <summary>Переместить вниз. Задан только у закреплённой копии <c>SidebarViewModel</c>.</summary>
    public IRelayCommand? MoveDownCommand { get; init; }

    /// <summary><c>true</c> у пункта закреплённой секции.</summary>
    public bool IsPin => UnpinCommand is not null;

    /// <summary>
    /// The toolkit turns this into an async OpenCommand that forwards its cancellation token
    /// unchanged.
    /// </summary>
    [RelayCommand]
    private Task OpenAsync(CancellationToken cancellationToken) => _openAction(this, cancellationToken);
}
