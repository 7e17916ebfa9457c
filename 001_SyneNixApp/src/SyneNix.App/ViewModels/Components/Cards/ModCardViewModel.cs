/*
 * Display state for a mod card. Derived classes set the text fields, and an icon image source owns
 * its own loading. The public constructor requires an image loader, while the protected one builds
 * the icon with no loader. Dispose releases the icon.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Images;
using SyneNix.App.ViewModels.Controls.Images;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Components.Cards;

public partial class ModCardViewModel : ViewModelBase, IDisposable
{
    public ModCardViewModel(IImageLoaderService imageLoader)
    {
        ArgumentNullException.ThrowIfNull(imageLoader);
        IconImage = new FtImageSourceViewModel(imageLoader);
    }

    protected ModCardViewModel() => IconImage = new FtImageSourceViewModel(null);

    public FtImageSourceViewModel IconImage { get; }

    [ObservableProperty]
    public partial string Name { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string LoaderAndVersion { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string Description { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string DownloadCount { get; protected set; } = string.Empty;

    [ObservableProperty]
    public partial string Rating { get; protected set; } = string.Empty;

    [RelayCommand]
    private void Install()
    {
    }

    protected Task LoadIconAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Icons are decoded to 128 pixels wide and cached in both memory and on disk. The
        // cancellation token is passed straight through.
        return IconImage.LoadAsync(uri, decodePixelWidth: 128, cachePolicy: ImageCachePolicy.MemoryAndDisk, cancellationToken: cancellationToken);
    }

    public void Dispose()
    {
        IconImage.Dispose();
        // This class declares no finalizer. SuppressFinalize stops any finalizer that a derived
        // class adds from running after Dispose.
        GC.SuppressFinalize(this);
    }
}
