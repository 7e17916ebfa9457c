/*
 * Lets the user pick a new pack file or an export folder and passes its local path to the bound
 * PackDetailsViewModel. Both handlers check for a loaded pack, get the window's storage provider,
 * show a single-choice picker, then call the view model only when a local path comes back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SyneNix.App.ViewModels.Custom.Main;
using System;
using System.Linq;
using SyneNix.Core.Localization;

namespace SyneNix.App.Views.Custom.Main;

public partial class PackDetailsView : UserControl
{
    public PackDetailsView()
    {
        InitializeComponent();
    }

    private async void OnUpdateClick(object? sender, RoutedEventArgs e)
    {
        // Returns unless the data context is a PackDetailsViewModel with HasPack true, so no
        // picker opens without a pack.
        if (DataContext is not PackDetailsViewModel { HasPack: true } viewModel) return;

        // A control not yet attached to a window has no top level, so there is no provider.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider) return;

        FilePickerOpenOptions options = new()
        {
            Title = Loc.T("Выберите новую версию сборки"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("Сборки Minecraft"))
                {
                    Patterns = ["*.mrpack", "*.zip", "*.ftpack.json"],
                },
            ],
        };

        // Cancelling gives an empty result, so FirstOrDefault yields null.
        IStorageFile? file = (await provider.OpenFilePickerAsync(options)).FirstOrDefault();
        // TryGetLocalPath gives null for items with no file-system path, and those are skipped.
        string? path = file?.TryGetLocalPath();
        if (path is not null)
        {
            await viewModel.UpdateFromFileAsync(path);
        }
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PackDetailsViewModel { HasPack: true } viewModel) return;

        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider) return;

        FolderPickerOpenOptions options = new()
        {
            Title = Loc.T("Куда сохранить сборку"),
            AllowMultiple = false,
        };

        // As with the file picker, a cancelled or non-local folder leaves the path null.
        IStorageFolder? folder = (await provider.OpenFolderPickerAsync(options)).FirstOrDefault();
        string? path = folder?.TryGetLocalPath();
        if (path is not null)
        {
            await viewModel.ExportToAsync(path);
        }
    }
}
