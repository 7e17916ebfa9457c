using Avalonia.Media.Imaging;

namespace SyneNix.App.Services.Images;

/// <summary>
/// Результат загрузки изображения.
/// </summary>
/// <param name="Status">Статус.</param>
/// <param name="Image">Изображение.</param>
/// <param name="Source">Источник.</param>
/// <param name="IsFromCache">Источник кэш?</param>
/// <param name="ContentType">MIME тип.</param>
/// <param name="ErrorCode">Код ошибки.</param>
/// <param name="ErrorMessage">Текст ошибки.</param>
public sealed record ImageLoadResult(
    ImageLoadStatus Status,
    Bitmap? Image,
    Uri Source,
    bool IsFromCache,
    string? ContentType = null,
    string? ErrorCode = null,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Создает успешный результат загрузки.
    /// </summary>
    public static ImageLoadResult Success(Uri source, Bitmap image, bool isFromCache, string? contentType)
    {
        // A success must carry a bitmap: IsSuccess also tests Image, so a null here would be
        // reported as not successful.
        ArgumentNullException.ThrowIfNull(image);
        // ErrorCode and ErrorMessage are left null on success; Failure always sets IsFromCache to
        // false.
        return new ImageLoadResult(ImageLoadStatus.Success, image, source, isFromCache, contentType);
    }

    /// <summary>
    /// Создает результат с ошибкой.
    /// </summary>
    public static ImageLoadResult Failure(Uri source, string? errorCode, string? errorMessage)
        => new(ImageLoadStatus.Failed, null, source, false, ErrorCode: errorCode, ErrorMessage: errorMessage);

    /// <summary>
    /// Успешна ли загрузка.
    /// </summary>
    public bool IsSuccess => Status == ImageLoadStatus.Success && Image is not null;
}
