/*
 * A process-wide picture quality setting: Off stops pictures from loading, and Reduced caps decode
 * widths at 480, so a request for 800 gives 480.
 */
namespace SyneNix.App.Services.Images;

public static class ImageQualityPolicy
{
    public const string Full = "full";

    public const string Reduced = "reduced";

    public const string Off = "off";

    public const int ReducedWidth = 480;

    private static volatile string _current = Full;

    public static string Current
    {
        get => _current;
        // Any value other than Reduced or Off, null included, is stored as Full.
        set => _current = value is Reduced or Off ? value : Full;
    }

    public static bool LoadsPictures => Current != Off;

    public static int Width(int requested) => Current == Reduced ? Math.Min(requested, ReducedWidth) : requested;
}
