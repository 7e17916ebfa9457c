namespace SyneNix.App.Services.Appearance;

/// <summary>Composites a Minecraft skin or cape into the 2D views: a full body (skin front, 16x32),
/// a head (8x8) and a cape front (10x16). Skin layout follows the 64x64 / legacy 64x32 templates;
/// overlay layers (hat, jacket, sleeves, legs) are the pixels with alpha on top of the base layers.
/// Output rows are top-to-bottom, four bytes per pixel with alpha last.</summary>
public static class SkinPreviewRenderer
{
    /// <summary>Body width in the doll: 16 px — an arm, the torso and the other arm.</summary>
    public const int DollWidth = 16;

    /// <summary>Body height in the doll: 32 px.</summary>
    public const int DollHeight = 32;

    /// <summary>Renders the front of a skin: head, torso, arms and legs with their overlays.
    /// <paramref name="slim"/> selects the 3px ("Alex") arms.</summary>
    public static byte[] RenderFront(byte[] skin, int width, int height, bool slim)
    {
        // The length check keeps every read below inside the array, for both 64-row and legacy
        // 32-row skins.
        if (width != 64 || height is not 32 and not 64 || skin.Length < width * height * 4)
        {
            throw new ArgumentException("A skin must be a 64x64 or 64x32 texture.", nameof(skin));
        }

        // Doll layout: head at (4,0), torso at (4,8), arms in columns 0–3 and 12–15 from row 8,
        // legs at (4,20) and (8,20).
        byte[] doll = new byte[DollWidth * DollHeight * 4];
        // With 3 px arms, the right arm sits at columns 1–3 and the left at 12–14. Columns 0 and
        // 15 stay transparent, and both arms touch the torso.
        int arm = slim ? 3 : 4;
        bool legacy = height == 32;

        // Base layers.
        Copy(skin, width, doll, 8, 8, 8, 8, 4, 0); // head
        Copy(skin, width, doll, 20, 20, 8, 12, 4, 8); // torso
        Copy(skin, width, doll, 44, 20, arm, 12, 4 - arm, 8); // right arm
        Copy(skin, width, doll, 4, 20, 4, 12, 4, 20); // right leg
        if (legacy)
        {
            // One arm and leg template serves both sides.
            Copy(skin, width, doll, 44, 20, arm, 12, 12, 8, mirror: true);
            Copy(skin, width, doll, 4, 20, 4, 12, 8, 20, mirror: true);
        }
        else
        {
            Copy(skin, width, doll, 36, 52, arm, 12, 12, 8); // left arm
            Copy(skin, width, doll, 20, 52, 4, 12, 8, 20); // left leg
        }

        // Overlays.
        Copy(skin, width, doll, 40, 8, 8, 8, 4, 0, overlay: true); // hat
        // In the 32-row template, only the hat overlay is read.
        if (!legacy)
        {
            Copy(skin, width, doll, 20, 36, 8, 12, 4, 8, overlay: true); // jacket
            Copy(skin, width, doll, 44, 36, arm, 12, 4 - arm, 8, overlay: true); // right sleeve
            Copy(skin, width, doll, 52, 52, arm, 12, 12, 8, overlay: true); // left sleeve
            Copy(skin, width, doll, 4, 36, 4, 12, 4, 20, overlay: true); // right pants
            Copy(skin, width, doll, 4, 52, 4, 12, 8, 20, overlay: true); // left pants
        }

        return doll;
    }

    /// <summary>Renders the head in isolation (8x8), with its own hat overlay.</summary>
    public static byte[] RenderHead(byte[] skin, int width, int height)
    {
        if (width != 64 || height is not 32 and not 64 || skin.Length < width * height * 4)
        {
            throw new ArgumentException("A skin must be a 64x64 or 64x32 texture.", nameof(skin));
        }

        byte[] head = new byte[8 * 8 * 4];
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                Array.Copy(skin, ((8 + y) * width + 8 + x) * 4, head, (y * 8 + x) * 4, 4);
                // The hat region is at (40,8). Any non-zero alpha replaces the base face pixel
                // outright, with no blending.
                int overlay = ((8 + y) * width + 40 + x) * 4;
                if (skin[overlay + 3] != 0)
                {
                    Array.Copy(skin, overlay, head, (y * 8 + x) * 4, 4);
                }
            }
        }

        return head;
    }

    /// <summary>Renders the 10x16 cape region that starts at (1, 1) of a cape texture.</summary>
    public static byte[] RenderCapeFront(byte[] cape, int width, int height)
    {
        // Reads columns 1–10 and rows 1–16. The length check guards the array against the claimed
        // size.
        if (width < 22 || height < 17 || cape.Length < width * height * 4)
        {
            throw new ArgumentException("A cape texture is too small.", nameof(cape));
        }

        byte[] front = new byte[10 * 16 * 4];
        for (int y = 0; y < 16; y++)
        {
            // Each 10-pixel row is copied in one call of 40 bytes.
            Array.Copy(cape, ((y + 1) * width + 1) * 4, front, y * 10 * 4, 10 * 4);
        }

        return front;
    }

    /// <summary>Nearest-neighbour upscale of an image by an integer factor.</summary>
    public static byte[] Scale(byte[] pixels, int width, int height, int factor)
    {
        // Output is (width*factor) x (height*factor). For example, an 8x8 head at factor 16
        // becomes 128x128, or 65,536 bytes. A factor of 0 yields an empty array.
        byte[] large = new byte[width * factor * height * factor * 4];
        for (int y = 0; y < height * factor; y++)
        {
            for (int x = 0; x < width * factor; x++)
            {
                Array.Copy(
                    pixels,
                    (((y / factor) * width) + (x / factor)) * 4,
                    large,
                    (((y * width * factor) + x)) * 4,
                    4);
            }
        }

        return large;
    }

    private static void Copy(
        byte[] skin,
        int skinWidth,
        byte[] doll,
        int sx,
        int sy,
        int w,
        int h,
        int dx,
        int dy,
        bool overlay = false,
        bool mirror = false)
    {
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // With mirror set, column x reads source column w-1-x, flipping the block
                // horizontally.
                int source = ((sy + y) * skinWidth + sx + (mirror ? w - 1 - x : x)) * 4;
                // Zero-alpha overlay pixels leave the base layer visible. Any other alpha
                // overwrites the base pixel without blending.
                if (overlay && skin[source + 3] == 0)
                {
                    continue;
                }

                // The destination stride is always DollWidth. Every caller keeps dx + w ≤ 16 and
                // dy + h ≤ 32.
                Array.Copy(skin, source, doll, (((dy + y) * DollWidth) + dx + x) * 4, 4);
            }
        }
    }
}
