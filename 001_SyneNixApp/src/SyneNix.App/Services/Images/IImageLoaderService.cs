/*
 * Declares an image loader that turns a request into a load result and can clear its cache,
 * together with enums for the cache policy, the image format and the load status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SyneNix.App.Services.Images;

public interface IImageLoaderService
{
    Task<ImageLoadResult> LoadAsync(ImageLoadRequest request, CancellationToken cancellationToken = default);

    Task ClearCacheAsync(CancellationToken cancellationToken = default);
}

public enum ImageCachePolicy
{
    None,
    Memory,
    MemoryAndDisk
}

public enum ImageKind
{
    Unknown,
    Png,
    Jpeg,
    Gif,
    Webp,
    Bmp,
    Ico
}

public enum ImageLoadStatus
{
    Success,
    Failed
}
