using Avalonia.Controls;
using SyneNix.App.ViewModels.Components.Servers;

namespace SyneNix.App.Views.Components.Servers;

/// <summary>
/// The popular-server showcase of the home page: the current server of
/// <see cref="ServerPopularListViewModel"/>, turning over on its own while
/// shown and the pointer is away.
/// </summary>
public partial class ServerPopularList : UserControl
{
    public ServerPopularList()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => (DataContext as ServerPopularListViewModel)?.StartAutoAdvance();
        DetachedFromVisualTree += (_, _) => (DataContext as ServerPopularListViewModel)?.StopAutoAdvance();
        PointerEntered += (_, _) => (DataContext as ServerPopularListViewModel)?.SetPointerOver(true);
        PointerExited += (_, _) => (DataContext as ServerPopularListViewModel)?.SetPointerOver(false);
    }
}
