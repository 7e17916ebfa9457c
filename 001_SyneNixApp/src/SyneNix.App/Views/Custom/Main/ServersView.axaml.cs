/*
 * Loads further pages of the selected catalog tab as the user scrolls near the bottom. The scroll
 * handler asks the view model's selected tab for its next page and uses a flag so that only one
 * request runs at a time.
 */
using System.Threading;
using Avalonia.Controls;
using SyneNix.App.ViewModels.Custom.Main;

namespace SyneNix.App.Views.Custom.Main;

public partial class ServersView : UserControl
{
    /// <summary>
    /// Reset in finally, so a failed load does not block later scrolls.
    /// </summary>
    private bool _isRequestingNextPage;

    public ServersView()
    {
        InitializeComponent();
    }

    private async void OnCatalogScrollChanged(object? sender, ScrollChangedEventArgs eventArgs)
    {
        if (_isRequestingNextPage)
        {
            return;
        }

        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        if (DataContext is not ServersViewModel viewModel)
        {
            return;
        }

        var tab = viewModel.SelectedTab;
        if (tab is null || !tab.CanLoadMore)
        {
            return;
        }

        var viewportHeight = scrollViewer.Viewport.Height;
        if (viewportHeight <= 0)
        {
            return;
        }

        var distanceToBottom = scrollViewer.Extent.Height - scrollViewer.Offset.Y - viewportHeight;
        // A load starts once less than 1.5 viewport heights remain below the view. For example,
        // with viewport 400, extent 2000 and offset 1100, the distance is 500, which is under 600,
        // so the next page loads.
        if (distanceToBottom > viewportHeight * 1.5)
        {
            return;
        }

        _isRequestingNextPage = true;
        try
        {
            await tab.LoadNextPageAsync(CancellationToken.None);
        }
        finally
        {
            _isRequestingNextPage = false;
        }
    }
}
