/*
 * Code-behind for the screen of one build. It sets the header height from the control's width,
 * runs the export flow through a folder picker, and opens an image file picker when the shown item
 * asks for an icon or banner. Attach and Detach keep at most one view model subscribed. Watch
 * moves the image-request handlers from the previous item to the current one, so a new
 * DataContext, a new Item or leaving the visual tree leaves no handlers on old objects.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.App.ViewModels.Components.Instances;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Core.Localization;
using System.ComponentModel;

namespace SyneNix.App.Views.Custom.Main;

/// <summary>
/// Экран одной сборки: шапка с баннером сборки и
/// секции «Обзор / Моды и ресурсы / Миры / Бэкапы / Настройки».
/// </summary>
public partial class BuildDetailsView : UserControl
{
    /// <summary>
    /// Below this width the header uses its compact 170 height.
    /// </summary>
    public const double CompactWidth = 900;

    /// <summary>
    /// View model whose PropertyChanged this control is subscribed to; null while detached.
    /// </summary>
    private BuildDetailsViewModel? _viewModel;
    /// <summary>
    /// Item whose image-request events are currently handled.
    /// </summary>
    private InstanceItemViewModel? _item;

    public BuildDetailsView()
    {
        InitializeComponent();
        // DataContext can be set before or after the control enters the tree, so both events call
        // Attach; its equality check stops a second subscription.
        DataContextChanged += (_, _) => Attach();
        AttachedToVisualTree += (_, _) => Attach();
        // Unsubscribing here keeps the view model and item from holding handlers of a removed
        // control.
        DetachedFromVisualTree += (_, _) => Detach();
        SizeChanged += (_, e) => Arrange(e.NewSize.Width);
    }
    #region Handlers

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        // Returns quietly when there is no view model, export is not allowed, or no top level
        // provides storage.
        if (DataContext is not BuildDetailsViewModel viewModel ||
            !viewModel.CanExport || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return;
        }

        // Checked before the picker, so the user is not asked for a folder when nothing would be
        // written.
        if (!await viewModel.HasSomethingToExportAsync())
        {
            return;
        }

        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("Куда сохранить сборку"),
            AllowMultiple = false
        });

        // A cancelled picker gives an empty list, and a folder without a local path yields null;
        // both skip the export.
        if (folders.FirstOrDefault()?.TryGetLocalPath() is { } path)
        {
            await viewModel.ExportToAsync(path);
        }
    }
    #endregion

    #region Layout

    /// <summary>
    /// Высота шапки под ширину окна: на узком экране компактнее,
    /// на широком выше.
    /// </summary>
    private void Arrange(double width)
    {
        // Example: width 800 gives 170, 1200 gives 220, and 1500 or more gives 280.
        BuildHeader.Height = width < CompactWidth ? 170 : width >= 1500 ? 280 : 220;
    }
    #endregion
    #region ViewModel

    private void Attach()
    {
        if (DataContext is not BuildDetailsViewModel viewModel || viewModel == _viewModel)
        {
            return;
        }

        // Drops the old view model's handlers before the new one is stored.
        Detach();
        _viewModel = viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Watch(_viewModel.Item);
    }

    private void Detach()
    {
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        Watch(null);
        _viewModel = null;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BuildDetailsViewModel.Item))
        {
            // When the view model swaps its Item, the handlers follow the new item.
            Watch(_viewModel?.Item);
        }
    }

    /// <summary>
    /// Подписывается на запросы картинки значка и баннера у текущей сборки,
    /// выбранный файл уходит в её ViewModel.
    /// </summary>
    private void Watch(InstanceItemViewModel? item)
    {
        // The old item is unhooked first, so calling Watch again with the same item leaves one
        // subscription.
        if (_item is not null)
        {
            _item.IconImageRequested -= OnIconImageRequested;
            _item.BannerImageRequested -= OnBannerImageRequested;
        }

        _item = item;
        if (_item is not null)
        {
            _item.IconImageRequested += OnIconImageRequested;
            _item.BannerImageRequested += OnBannerImageRequested;
        }
    }

    private async void OnIconImageRequested(object? sender, EventArgs e)
    {
        // Uses the sender rather than _item, so the item that raised the request gets the path
        // even if _item changed while the picker was open.
        if (sender is InstanceItemViewModel item &&
            await PickImageAsync(Loc.T("Картинка для значка сборки")) is { } path)
        {
            item.SetPendingIconImage(path);
        }
    }

    private async void OnBannerImageRequested(object? sender, EventArgs e)
    {
        if (sender is InstanceItemViewModel item &&
            await PickImageAsync(Loc.T("Картинка для баннера сборки")) is { } path)
        {
            item.SetPendingBanner(path);
        }
    }

    private async Task<string?> PickImageAsync(string title)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return null;
        }

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("Картинки"))
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg"]
                }
            ]
        });

        var file = files.FirstOrDefault();
        // Only file URIs give a local path; other URIs and a cancelled picker return null.
        return file is not null && file.Path.IsFile ? file.Path.LocalPath : null;
    }
    #endregion
}
