namespace SyneNix.App.Services.Images;

/// <summary>
/// Запрос на загрузку изображения.
/// </summary>
/// <param name="Source">Источник.</param>
/// <param name="DecodePixelWidth">Желаемая ширина при декодировании.</param>
/// <param name="DecodePixelHeight">Желаемая высота при декодировании.</param>
/// <param name="CachePolicy">Политика кэширования.</param>
/// <param name="InterpolationMode">Режим интерполяции.</param>
/// <param name="MaxDownloadBytes">Лимит скачивания.</param>
public sealed record ImageLoadRequest(
    Uri Source,
    int? DecodePixelWidth = null,
    int? DecodePixelHeight = null,
    ImageCachePolicy CachePolicy = ImageCachePolicy.MemoryAndDisk,
    Avalonia.Media.Imaging.BitmapInterpolationMode InterpolationMode
        = Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality,
    long? MaxDownloadBytes = null,
    bool RequireImageContentType = true,
    bool AllowLocalSource = false);
