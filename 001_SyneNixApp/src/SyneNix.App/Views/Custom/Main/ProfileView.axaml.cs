/*
 * Lets the user pick an avatar image for a profile view model. The view subscribes to the view
 * model's request event when its data context changes or it joins the visual tree, and
 * unsubscribes when it leaves. On a request it shows a single-file PNG/JPEG picker and passes the
 * chosen file's local path back.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using SyneNix.App.ViewModels.Custom.Main;
using SyneNix.Core.Localization;

namespace SyneNix.App.Views.Custom.Main;

public partial class ProfileView : UserControl
{
    private ProfileViewModel? _viewModel;

    public ProfileView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => Attach();
        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
    }

    private void Attach()
    {
        // Both events call here, so skipping the current instance stops the handler being added
        // twice.
        if (DataContext is not ProfileViewModel viewModel || ReferenceEquals(viewModel, _viewModel))
        {
            return;
        }

        // Unhook any previous view model before subscribing to the new one.
        Detach();
        _viewModel = viewModel;
        _viewModel.AvatarImageRequested += OnAvatarImageRequested;
    }

    private void Detach()
    {
        if (_viewModel != null)
        {
            _viewModel.AvatarImageRequested -= OnAvatarImageRequested;
        }

        _viewModel = null;
    }

    private async void OnAvatarImageRequested(object? sender, EventArgs e)
    {
        // A local copy keeps the target stable if Detach runs during the await.
        var viewModel = _viewModel;
        if (viewModel == null || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        var options = new FilePickerOpenOptions
        {
            Title = Loc.T("Картинка для аватара"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Картинки")) { Patterns = ["*.png", "*.jpg", "*.jpeg"] }]
        };

        var file = (await storageProvider.OpenFilePickerAsync(options)).FirstOrDefault();
        // Skips a cancelled picker and any non-file URI, which has no local path.
        if (file != null && file.Path.IsFile)
        {
            await viewModel.SetAvatarFromFileAsync(file.Path.LocalPath);
        }
    }
}
