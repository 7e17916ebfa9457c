/*
 * Format and pixel size read from an image header; Pixels multiplies in long so large sides cannot
 * overflow int.
 */
namespace SyneNix.App.Services.Images;

public sealed record ImageHeader(ImageKind Kind, int Width, int Height)
{
    public long Pixels => (long)Width * Height;
}
