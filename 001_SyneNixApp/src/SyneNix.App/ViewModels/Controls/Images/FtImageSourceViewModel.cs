using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Controls.Images;
using SyneNix.App.Services.Images;
using SyneNix.Core.Localization;
using SyneNix.Presentation.Mvvm;

namespace SyneNix.App.ViewModels.Controls.Images;

/// <summary>
/// One picture shown by <c>FtImage</c>: its bitmap, its state (empty — the control shows its
/// placeholder, loading, loaded, failed) and the error text. A new load, <see cref="Clear"/> and
/// <see cref="Dispose"/> cancel the load in progress. Bitmaps come from the loader's shared cache
/// and are therefore never disposed here.
/// </summary>
public sealed partial class FtImageSourceViewModel : ViewModelBase, IDisposable
{
    private readonly IImageLoaderService? _imageLoader;
    /// <summary>
    /// Belongs to the newest run only. RunAsync compares it by reference to tell whether its result
    /// is still wanted.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private ImageLoadRequest? _lastRequest;
    private bool _disposed;

    public FtImageSourceViewModel(IImageLoaderService? imageLoader = null)
    {
        _imageLoader = imageLoader;
    }

    [ObservableProperty]
    public partial Bitmap? Image { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    public partial FtImageState State { get; private set; } = FtImageState.Empty;

    [ObservableProperty]
    public partial string? ErrorCode { get; private set; }

    /// <summary>
    /// Loads <paramref name="uri"/> through the image loader, decoded to cover
    /// <paramref name="decodePixelWidth"/> × <paramref name="decodePixelHeight"/> when given.
    /// Never throws for a bad picture or a cancelled load: the outcome is in <see cref="State"/>.
    /// </summary>
    public Task LoadAsync(
        Uri uri,
        int? decodePixelWidth = null,
        int? decodePixelHeight = null,
        ImageCachePolicy cachePolicy = ImageCachePolicy.MemoryAndDisk,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // After Dispose every entry point is a no-op, and this one returns a completed task.
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        var request = new ImageLoadRequest(uri, decodePixelWidth, decodePixelHeight, cachePolicy);
        // Stored before the run starts so Retry repeats exactly this request, including its decode
        // size and cache policy.
        _lastRequest = request;
        return RunAsync(request, cancellationToken);
    }

    /// <summary>Shows the loading state while the caller has not got the address yet.</summary>
    public void SetLoading()
    {
        if (_disposed)
        {
            return;
        }

        ErrorCode = null;
        ErrorMessage = null;
        // No load is cancelled here, so a load that is still running can later overwrite this
        // state.
        State = FtImageState.Loading;
    }

    /// <summary>Shows an already decoded bitmap (design data, bundled pictures).</summary>
    public void SetSource(Bitmap image, bool isFromCache, Uri source)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (_disposed)
        {
            return;
        }

        // Cancelled first so a load still in flight cannot replace this bitmap when it completes.
        CancelLoad();
        _lastRequest = new ImageLoadRequest(source);
        ErrorCode = null;
        ErrorMessage = null;
        Image = image;
        State = FtImageState.Loaded;
    }

    /// <summary>Shows the failed state with <paramref name="message"/>.</summary>
    public void SetFailure(string? message, string? errorCode = null)
    {
        if (_disposed)
        {
            return;
        }

        CancelLoad();
        Image = null;
        ErrorCode = errorCode;
        ErrorMessage = string.IsNullOrWhiteSpace(message) ? Loc.T("Картинку не удалось загрузить.") : message;
        State = FtImageState.Failed;
    }

    /// <summary>Cancels any load and returns to the empty state (the control shows its placeholder).</summary>
    public void Clear()
    {
        if (_disposed)
        {
            return;
        }

        CancelLoad();
        _lastRequest = null;
        Image = null;
        ErrorCode = null;
        ErrorMessage = null;
        State = FtImageState.Empty;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CancelLoad();
        _lastRequest = null;
    }

    /// <summary>
    /// Retry is offered only after a failure, with a loader and a remembered request. Changes to
    /// State re-query it through NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanRetry() => !_disposed && State == FtImageState.Failed && _lastRequest is not null && _imageLoader is not null;

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private Task RetryAsync(CancellationToken cancellationToken)
        => _lastRequest is { } request ? RunAsync(request, cancellationToken) : Task.CompletedTask;

    private async Task RunAsync(ImageLoadRequest request, CancellationToken cancellationToken)
    {
        // The previous run loses ownership here. When its await returns it sees that
        // _loadCancellation is no longer its own and leaves the state alone.
        CancelLoad();
        if (_imageLoader is null)
        {
            // Design data without a loader: nothing to fetch, show the placeholder.
            Image = null;
            ErrorCode = null;
            ErrorMessage = null;
            State = FtImageState.Empty;
            return;
        }

        // Linked, so either the caller's token or CancelLoad stops the load.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loadCancellation = cancellation;
        ErrorCode = null;
        ErrorMessage = null;
        State = FtImageState.Loading;
        IsBusy = true;

        try
        {
            // Resumes on the captured context so the bound properties are set there.
            ImageLoadResult result = await _imageLoader.LoadAsync(request, cancellation.Token).ConfigureAwait(true);
            // A newer load, Clear or Dispose took over while this one was awaiting, so this result
            // is dropped.
            if (!ReferenceEquals(_loadCancellation, cancellation) || _disposed)
            {
                return;
            }

            if (result.IsSuccess)
            {
                Image = result.Image;
                State = FtImageState.Loaded;
            }
            else if (result.ErrorCode == ImageLoaderService.DisabledErrorCode)
            {
                Image = null;
                State = FtImageState.Empty;
            }
            else
            {
                Image = null;
                ErrorCode = result.ErrorCode;
                ErrorMessage = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? Loc.T("Картинку не удалось загрузить.")
                    : result.ErrorMessage;
                State = FtImageState.Failed;
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded, cleared or disposed: the newer call owns the state. Cancelled by the caller:
            // fall back to what is already shown.
            if (ReferenceEquals(_loadCancellation, cancellation) && !_disposed)
            {
                // Cancelled by the caller's own token: keep whatever bitmap is already shown.
                State = Image is null ? FtImageState.Empty : FtImageState.Loaded;
            }
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_loadCancellation, cancellation) && !_disposed)
            {
                Image = null;
                ErrorCode = "unexpected";
                ErrorMessage = Loc.T("Картинку не удалось загрузить.");
                State = FtImageState.Failed;
                System.Diagnostics.Trace.TraceWarning("Image load failed: {0}", ex);
            }
        }
        finally
        {
            // Only the run that still owns the field clears it and IsBusy. Otherwise a newer run's
            // busy flag would be switched off.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                IsBusy = false;
            }

            // Each run created its own source, so it always disposes it, whether or not it was
            // superseded.
            cancellation.Dispose();
        }
    }

    private void CancelLoad()
    {
        CancellationTokenSource? cancellation = _loadCancellation;
        _loadCancellation = null;
        // Cleared even when nothing is running, so every caller leaves IsBusy false.
        IsBusy = false;
        if (cancellation is null)
        {
            return;
        }

        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
