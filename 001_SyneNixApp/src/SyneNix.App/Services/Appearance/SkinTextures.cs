using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SyneNix.App.Services.Images;

namespace SyneNix.App.Services.Appearance;

/// <summary>Decodes a skin or cape PNG and composites the 2D views the player model needs:
/// a front-view body, a head and a cape front, each nearest-neighbour upscaled.</summary>
public static class SkinTextures
{
    /// <summary>Renders the front of a skin: 16x32 body scaled by
    /// <paramref name="scale"/>, overlays included. Null when <paramref name="png"/> is not a skin.</summary>
    public static Bitmap? RenderSkin(byte[] png, bool slim, int scale)
    {
        (byte[] px, int w, int h, PixelFormat format, AlphaFormat alpha) = Decode(png);
        // Checked here so that a wrong-size PNG yields null instead of RenderFront's
        // ArgumentException.
        if (w != 64 || h is not 32 and not 64)
        {
            return null;
        }

        byte[] body = SkinPreviewRenderer.RenderFront(px, w, h, slim);
        return ToBitmap(SkinPreviewRenderer.Scale(body, SkinPreviewRenderer.DollWidth, SkinPreviewRenderer.DollHeight, scale),
            SkinPreviewRenderer.DollWidth * scale, SkinPreviewRenderer.DollHeight * scale, format, alpha);
    }

    /// <summary>Renders the 8x8 head of a skin, scaled.</summary>
    public static Bitmap? RenderHead(byte[] png, int scale)
    {
        (byte[] px, int w, int h, PixelFormat format, AlphaFormat alpha) = Decode(png);
        if (w != 64 || h is not 32 and not 64)
        {
            return null;
        }

        byte[] head = SkinPreviewRenderer.RenderHead(px, w, h);
        return ToBitmap(SkinPreviewRenderer.Scale(head, 8, 8, scale), 8 * scale, 8 * scale, format, alpha);
    }

    /// <summary>Renders the 10x16 front region of a cape texture, scaled.</summary>
    public static Bitmap? RenderCape(byte[] png, int scale)
    {
        (byte[] px, int w, int h, PixelFormat format, AlphaFormat alpha) = Decode(png);
        if (w < 22 || h < 17)
        {
            return null;
        }

        byte[] front = SkinPreviewRenderer.RenderCapeFront(px, w, h);
        return ToBitmap(SkinPreviewRenderer.Scale(front, 10, 16, scale), 10 * scale, 16 * scale, format, alpha);
    }

    private static (byte[] Pixels, int Width, int Height, PixelFormat Format, AlphaFormat Alpha) Decode(byte[] png)
    {
        // The bytes are vetted by ImageSafety against the PNG kind and a pixel limit before
        // Avalonia decodes them.
        ImageSafety.Check(png, new HashSet<ImageKind> { ImageKind.Png }, TextureDownload.MaxPixels);
        using MemoryStream input = new(png);
        using Bitmap bitmap = new(input);
        PixelSize size = bitmap.PixelSize;
        // Rows are tightly packed with a stride of width * 4. For example, 64x64 gives 16,384
        // bytes.
        byte[] pixels = new byte[size.Width * size.Height * 4];
        // Pinned so the address passed to CopyPixels stays valid. It is freed in finally even when
        // the copy throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            bitmap.CopyPixels(new PixelRect(size), handle.AddrOfPinnedObject(), pixels.Length, size.Width * 4);
        }
        finally
        {
            handle.Free();
        }

        // Format and alpha are carried through to ToBitmap so the output keeps the source byte
        // order. A missing format falls back to Bgra8888.
        return (pixels, size.Width, size.Height, bitmap.Format ?? PixelFormat.Bgra8888, bitmap.AlphaFormat.GetValueOrDefault());
    }

    private static Bitmap ToBitmap(
        byte[] pixels,
        int width,
        int height,
        PixelFormat format,
        AlphaFormat alpha)
    {
        var writable = new WriteableBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96), format, alpha);
        using ILockedFramebuffer frame = writable.Lock();
        for (int y = 0; y < height; y++)
        {
            // Copied row by row because the framebuffer's RowBytes can be larger than width * 4.
            System.Runtime.InteropServices.Marshal.Copy(pixels, y * width * 4, frame.Address + (y * frame.RowBytes), width * 4);
        }

        return writable;
    }
}
