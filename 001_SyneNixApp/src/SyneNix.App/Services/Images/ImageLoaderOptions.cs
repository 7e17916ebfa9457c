namespace SyneNix.App.Services.Images;

/// <summary>Tunables for <see cref="ImageLoaderService"/> — sensible defaults for tiny UI images.</summary>
public sealed class ImageLoaderOptions
{
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Largest downloaded image accepted; larger responses fail fast.</summary>
    public long MaxDownloadBytes { get; init; } = 12 * 1024 * 1024;

    public int MemoryCacheEntryLimit { get; init; } = 128;

    /// <summary>Rough memory budget for standard decoded BGRA bitmaps.</summary>
    public long MemoryCacheByteLimit { get; init; } = 64 * 1024 * 1024;

    /// <summary>
    /// Default width for remote images without explicit pixel-size hints. Callers with
    /// first-class width/height parameters can decode exact extra-high-DPI variants;
    /// <c>null</c> preserves the original size of unhinted remote images.
    /// </summary>
    public int? DefaultRemoteDecodePixelWidth { get; init; } = 2048;

    /// <summary>Shared ceiling for either decoded image dimension across all caches.</summary>
    public int MaxDecodePixelDimension { get; init; } = 8192;

    public TimeSpan DiskCacheMaxAge { get; init; } = TimeSpan.FromDays(14);

    public string DiskCacheDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalbeTia",
        "SyneNix",
        "image-cache");

    public string UserAgent { get; init; } = SyneNix.Core.LauncherVersion.UserAgent;
}
