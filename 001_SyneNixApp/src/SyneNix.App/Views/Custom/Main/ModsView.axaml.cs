/*
 * Code-behind for the mods catalog: it answers the view model's import requests with a single-file
 * picker and hands the chosen local path back, and it loads further catalog pages as the list
 * nears its bottom. The subscribed view model is tracked so data-context changes and detaching
 * remove the handler before another is added.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SyneNix.App.ViewModels.Components.Mods;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Core.Localization;
using System;
using System.Linq;

namespace SyneNix.App.Views.Custom.Main;

/// <summary>
/// Представление каталога модификаций. Берёт на себя управление файловыми диалогами — они требуют TopLevel
/// и не относятся к ViewModel.
/// </summary>
public partial class ModsView : UserControl
{
    /// <summary>
    /// Blocks overlapping page loads, since scroll events keep firing while a load is awaited.
    /// </summary>
    private bool _isRequestingNextPage;
    private ModsViewModel? _subscribedViewModel;

    /// <summary>Создаёт представление и подключает обработчики событий каталога.</summary>
    public ModsView()
    {
        InitializeComponent();
        DataContextChanged += OnViewDataContextChanged;
        AttachedToVisualTree += (_, _) => SubscribeToViewModel();
        DetachedFromVisualTree += (_, _) => UnsubscribeFromViewModel();
    }

    private void OnViewDataContextChanged(object? sender, EventArgs eventArgs)
    {
        UnsubscribeFromViewModel();
        SubscribeToViewModel();
    }

    private void SubscribeToViewModel()
    {
        // The reference check stops a repeated attach or data-context event from subscribing the
        // same view model twice, which would open the picker twice per request.
        if (DataContext is ModsViewModel modsViewModel && !ReferenceEquals(_subscribedViewModel, modsViewModel))
        {
            _subscribedViewModel = modsViewModel;
            modsViewModel.ImportRequested += OnImportRequested;
        }
    }

    private void UnsubscribeFromViewModel()
    {
        if (_subscribedViewModel is null)
        {
            return;
        }

        _subscribedViewModel.ImportRequested -= OnImportRequested;
        _subscribedViewModel = null;
    }

    private async void OnImportRequested(object? sender, EventArgs eventArgs)
    {
        // Without a ModsViewModel or a storage provider from the top level, the request is
        // ignored.
        if (DataContext is not ModsViewModel viewModel
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Выберите сборку Minecraft"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Сборки Minecraft"))
            {
                Patterns = ["*.mrpack", "*.zip", "*.ftpack.json"]
            }]
        });

        IStorageFile? file = files.FirstOrDefault();
        // A cancelled picker gives no file, and non-file URIs are skipped because the view model
        // receives a local path.
        if (file?.Path.IsFile == true)
        {
            await viewModel.ImportModpackAsync(file.Path.LocalPath);
        }
    }

    private async void OnCatalogScrollChanged(object? sender, ScrollChangedEventArgs eventArgs)
    {
        if (_isRequestingNextPage
            || sender is not ScrollViewer scrollViewer
            || DataContext is not ModsViewModel { SelectedTab: { CanLoadMore: true } tabViewModel })
        {
            return;
        }

        double viewportHeight = scrollViewer.Viewport.Height;
        // A zero height means the viewer has not been laid out yet.
        if (viewportHeight <= 0)
        {
            return;
        }

        // Example: with a viewport of 400, an extent of 2000 and an offset of 1000, the distance
        // is 600, which is not above 600, so the next page loads.
        double distanceToBottom = scrollViewer.Extent.Height - scrollViewer.Offset.Y - viewportHeight;
        if (distanceToBottom > viewportHeight * 1.5)
        {
            return;
        }

        _isRequestingNextPage = true;
        try
        {
            await tabViewModel.LoadNextPageAsync();
        }
        finally
        {
            // Cleared in finally so a failed load does not block later paging.
            _isRequestingNextPage = false;
        }
    }
}
