/*
 * Lets the library view respond to the mods view model's import requests: it opens a single-file
 * picker for modpack files, imports the chosen local file, and on success sets the section index
 * to 1. The handler is moved to each new view model and removed when the view leaves the visual
 * tree.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Core.Localization;

namespace SyneNix.App.Views.Custom.Main;

public partial class LibraryView : UserControl
{
    private LibraryViewModel? _viewModel;

    public LibraryView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => Attach();
        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
    }

    private void Attach()
    {
        // Returns early when this view model is already attached, so repeated context and tree
        // events never add the handler twice.
        if (DataContext is not LibraryViewModel viewModel || ReferenceEquals(viewModel, _viewModel))
        {
            return;
        }

        // Removes the handler from any previous view model before switching to the new one.
        Detach();
        _viewModel = viewModel;
        if (_viewModel.Mods is { } mods)
        {
            mods.ImportRequested += OnImportRequested;
        }
    }

    private void Detach()
    {
        if (_viewModel is null)
        {
            return;
        }

        if (_viewModel.Mods is { } mods)
        {
            mods.ImportRequested -= OnImportRequested;
        }

        _viewModel = null;
    }

    private async void OnImportRequested(object? sender, EventArgs e)
    {
        if (_viewModel?.Mods is not { } mods
            || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        var files = await storageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = Loc.T("Выберите сборку Minecraft"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(Loc.T("Сборки Minecraft"))
                    {
                        Patterns = ["*.mrpack", "*.zip", "*.ftpack.json"]
                    }
                ]
            });

        // An empty result from a cancelled picker, or a path that is not a local file, ends the
        // handler.
        if (files.FirstOrDefault() is not { Path.IsFile: true } file)
        {
            return;
        }

        await mods.ImportModpackAsync(file.Path.LocalPath);
        // Checks `_viewModel` again because the view may have been detached during the awaits.
        if (!mods.IsImportError && _viewModel is { } viewModel)
        {
            viewModel.SectionIndex = 1;
        }
    }
}
