/*
 * Sniffs the format and pixel size of encoded image bytes from their leading header fields and
 * rejects anything outside an allowed format set or over the side and pixel limits, all before any
 * full decode. ReadHeader chooses a format by its leading bytes and hands JPEG and WebP to
 * dedicated parsers. Check turns a missing or out-of-range header into an InvalidDataException
 * with a localized message. DecodeToWidth and DecodeFileToWidth run Check first, so the decoder
 * only sees bytes that passed it. ReadFile refuses oversized files before allocating a buffer.
 */
using System.Buffers.Binary;
using Avalonia.Media.Imaging;
using SyneNix.Core.Localization;

namespace SyneNix.App.Services.Images;

public static class ImageSafety
{
    /// <summary>
    /// A 10000 × 5000 image (50,000,000 pixels) is rejected here even though both sides are under
    /// MaxSide.
    /// </summary>
    public const long MaxPixels = 40_000_000;

    public const int MaxSide = 16_384;

    public static readonly IReadOnlySet<ImageKind> PlayerPictures
        = new HashSet<ImageKind> { ImageKind.Png, ImageKind.Jpeg };

    public static readonly IReadOnlySet<ImageKind> WebPictures
        = new HashSet<ImageKind> { ImageKind.Png, ImageKind.Jpeg, ImageKind.Gif, ImageKind.Webp, ImageKind.Bmp };

    public static readonly IReadOnlySet<ImageKind> BundledPictures
        = new HashSet<ImageKind>
        {
            ImageKind.Png, ImageKind.Jpeg, ImageKind.Gif, ImageKind.Webp, ImageKind.Bmp, ImageKind.Ico,
        };

    /// <summary>
    /// Returns null when no known header matches or the bytes are too short; a slice that runs past
    /// the end is caught and also yields null.
    /// </summary>
    public static ImageHeader? ReadHeader(ReadOnlySpan<byte> data)
    {
        try
        {
            // The first 8 bytes must match the fixed signature, with the chunk name at offset 12;
            // width and height follow as big-endian 32-bit values.
            if (data.Length >= 24
                && data[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
                && data[12..16].SequenceEqual("IHDR"u8))
            {
                // The unsigned values are cast to int, so a value above int.MaxValue comes out
                // negative, and Check then rejects it as width <= 0.
                return new ImageHeader(
                    ImageKind.Png,
                    (int)BinaryPrimitives.ReadUInt32BigEndian(data[16..]),
                    (int)BinaryPrimitives.ReadUInt32BigEndian(data[20..]));
            }

            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                return Jpeg(data);
            }

            if (data.Length >= 10 && (data[..6].SequenceEqual("GIF87a"u8) || data[..6].SequenceEqual("GIF89a"u8)))
            {
                return new ImageHeader(
                    ImageKind.Gif,
                    BinaryPrimitives.ReadUInt16LittleEndian(data[6..]),
                    BinaryPrimitives.ReadUInt16LittleEndian(data[8..]));
            }

            if (data.Length >= 30 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8))
            {
                return Webp(data);
            }

            // The height sign is dropped so a negative stored height still yields a positive size.
            if (data.Length >= 26 && data[0] == 0x42 && data[1] == 0x4D)
            {
                return new ImageHeader(
                    ImageKind.Bmp,
                    BinaryPrimitives.ReadInt32LittleEndian(data[18..]),
                    Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(data[22..])));
            }

            // A zero size byte is read as 256, so a header with 0 and 0 becomes 256 × 256.
            if (data.Length >= 22 && data[0] == 0 && data[1] == 0 && data[2] == 1 && data[3] == 0)
            {
                return new ImageHeader(ImageKind.Ico, data[6] == 0 ? 256 : data[6], data[7] == 0 ? 256 : data[7]);
            }
        }
        catch (ArgumentOutOfRangeException)
        {
        }

        return null;
    }

    public static ImageHeader Check(
        ReadOnlySpan<byte> data,
        IReadOnlySet<ImageKind> allowed,
        long maxPixels = MaxPixels)
    {
        var header = ReadHeader(data)
                     ?? throw new InvalidDataException(Loc.T("Файл не является картинкой PNG или JPEG."));

        if (!allowed.Contains(header.Kind))
        {
            // Only when the allowed set equals PlayerPictures does the message say that just PNG
            // or JPEG will do.
            throw new InvalidDataException(
                allowed.SetEquals(PlayerPictures)
                    ? Loc.F("Это {0}, а подойдёт только PNG или JPEG.", Describe(header.Kind))
                    : Loc.F("Формат {0} здесь не поддерживается.", Describe(header.Kind)));
        }

        // Zero or negative sides fail here, as well as oversized ones.
        if (header.Width <= 0
            || header.Height <= 0
            || header.Width > MaxSide
            || header.Height > MaxSide
            || header.Pixels > maxPixels)
        {
            throw new InvalidDataException(Loc.F(
                "Картинка слишком большая ({0} × {1} пикселей): не больше {2} мегапикселей.",
                header.Width,
                header.Height,
                maxPixels / 1_000_000));
        }

        return header;
    }

    public static Bitmap DecodeToWidth(
        byte[] data,
        int width,
        IReadOnlySet<ImageKind> allowed,
        long maxPixels = MaxPixels)
    {
        // Check runs before the stream is created, so oversized or disallowed images are never
        // given to the decoder.
        var header = Check(data, allowed, maxPixels);

        using var stream = new MemoryStream(data, false);
        try
        {
            // The target width is clamped to between 1 and the real width: asking for 2000 on an
            // 800-wide image decodes at 800, and 0 becomes 1.
            return Bitmap.DecodeToWidth(stream, Math.Max(1, Math.Min(width, header.Width)));
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            // Decoder errors are rewrapped, so callers only need to catch InvalidDataException.
            throw new InvalidDataException(Loc.T("Картинку не удалось прочитать: файл повреждён."), ex);
        }
    }

    public static Bitmap DecodeFileToWidth(string path, long maxBytes, int width, IReadOnlySet<ImageKind> allowed, long maxPixels = MaxPixels)
        => DecodeToWidth(ReadFile(path, maxBytes), width, allowed, maxPixels);

    public static byte[] ReadFile(string path, long maxBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is checked before allocating; with maxBytes = 512 KiB the message still rounds
        // up to 1 MB, because of Math.Max.
        if (stream.Length > maxBytes)
        {
            throw new InvalidDataException(
                Loc.F("Файл больше {0} МБ.", Math.Max(1, maxBytes / 1024 / 1024)));
        }

        var data = new byte[stream.Length];
        // ReadExactly throws if the file yields fewer bytes than Length reported.
        stream.ReadExactly(data);
        return data;
    }

    private static string Describe(ImageKind kind) => kind switch
    {
        ImageKind.Png => "PNG",
        ImageKind.Jpeg => "JPEG",
        ImageKind.Gif => "GIF",
        ImageKind.Webp => "WebP",
        ImageKind.Bmp => "BMP",
        ImageKind.Ico => Loc.T("значок ICO"),
        _ => Loc.T("неизвестный формат"),
    };

    /// <summary>
    /// Walks segments starting after the first two bytes. Each segment is 0xFF, a marker byte, then
    /// a big-endian length that counts its own two bytes.
    /// </summary>
    private static ImageHeader? Jpeg(ReadOnlySpan<byte> data)
    {
        var position = 2;
        while (position + 4 <= data.Length)
        {
            if (data[position] != 0xFF)
            {
                return null;
            }

            var marker = data[position + 1];
            // Repeated 0xFF bytes are skipped one at a time until a real marker appears.
            if (marker == 0xFF)
            {
                position++;
                continue;
            }

            position += 2;
            // These markers carry no length field, so only the two marker bytes are skipped.
            if (marker is (>= 0xD0 and <= 0xD7) or 0x01)
            {
                continue;
            }

            // Reaching either of these markers before a size-bearing segment means no size can be
            // found.
            if (marker is 0xD9 or 0xDA)
            {
                return null;
            }

            if (position + 2 > data.Length)
            {
                return null;
            }

            var length = BinaryPrimitives.ReadUInt16BigEndian(data[position..]);
            if (length < 2)
            {
                return null;
            }

            // Here position points at the length field: height is at +3 and width at +5, so bytes
            // up to position + 6 must exist.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                if (position + 7 > data.Length)
                {
                    return null;
                }

                return new ImageHeader(
                    ImageKind.Jpeg,
                    BinaryPrimitives.ReadUInt16BigEndian(data[(position + 5)..]),
                    BinaryPrimitives.ReadUInt16BigEndian(data[(position + 3)..]));
            }

            // The length includes its own two bytes, so this lands on the next 0xFF.
            position += length;
        }

        return null;
    }

    private static ImageHeader? Webp(ReadOnlySpan<byte> data)
    {
        // The length check in ReadHeader (at least 30 bytes) covers every fixed offset read below.
        var chunk = data.Slice(12, 4);
        if (chunk.SequenceEqual("VP8 "u8))
        {
            return new ImageHeader(
                ImageKind.Webp,
                BinaryPrimitives.ReadUInt16LittleEndian(data[26..]) & 0x3FFF,
                BinaryPrimitives.ReadUInt16LittleEndian(data[28..]) & 0x3FFF);
        }

        if (chunk.SequenceEqual("VP8L"u8))
        {
            var b0 = data[21];
            var b1 = data[22];
            var b2 = data[23];
            var b3 = data[24];
            return new ImageHeader(
                ImageKind.Webp,
                1 + (((b1 & 0x3F) << 8) | b0),
                1 + (((b3 & 0x0F) << 10) | (b2 << 2) | ((b1 & 0xC0) >> 6)));
        }

        if (chunk.SequenceEqual("VP8X"u8))
        {
            return new ImageHeader(
                ImageKind.Webp,
                1 + (data[24] | (data[25] << 8) | (data[26] << 16)),
                1 + (data[27] | (data[28] << 8) | (data[29] << 16)));
        }

        return null;
    }
}
