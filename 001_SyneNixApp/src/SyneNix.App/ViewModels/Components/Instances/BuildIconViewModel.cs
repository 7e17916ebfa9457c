/*
 * Describes a build tile's artwork as a glyph name, a palette index and an optional decoded image,
 * and keeps the derived brush and visibility flags observable. For reads a profile's metadata and
 * falls back to a loader-based glyph and a Guid-hashed palette index when entries are missing or
 * unusable. It decodes the sidecar image only when the metadata names the fixed file name. The
 * constructor normalizes whatever it receives, and image loading goes through size-capped TryLoad
 * overloads that turn file and decode errors into null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SyneNix.App.Services.Images;
using SyneNix.Core.Models.Instances;

namespace SyneNix.App.ViewModels.Components.Instances;

/// <summary>
/// Observable identity of a build's tile artwork: glyph, gradient palette and optional custom image,
/// stored under <c>ft.icon.*</c> metadata keys.
/// </summary>
public sealed partial class BuildIconViewModel : ObservableObject
{
    /// <summary>
    /// Metadata keys read by For; their stored values are the glyph name, the palette index as
    /// decimal text, and the sidecar file name.
    /// </summary>
    public const string GlyphKey = "ft.icon.glyph";
    public const string ColorKey = "ft.icon.color";
    public const string ImageKey = "ft.icon.image";
    public const string ImageFileName = ".ft-icon.png";

    /// <summary>
    /// Banner sidecar naming (<c>ft.banner.image</c> + <c>.ft-banner.png</c>).
    /// </summary>
    public const string BannerKey = "ft.banner.image";
    public const string BannerFileName = ".ft-banner.png";
    public const int BannerWidth = 960;

    /// <summary>
    /// Order matters only for the constructor fallback, which uses the first entry ("cube") for
    /// unknown glyphs.
    /// </summary>
    public static readonly IReadOnlyList<string> Glyphs =
    [
        "cube", "sword", "pickaxe", "tree", "flame", "gem", "castle", "rocket", "gear", "globe", "star", "package"
    ];

    /// <summary>
    /// Palette index space shared by ColorIndex, TileBrush, StableIndex and the Swatch brushes;
    /// Count - 1 is the clamp ceiling everywhere.
    /// </summary>
    public static readonly IReadOnlyList<(string Start, string End)> Palettes =
    [
        ("#4F46E5", "#7C3AED"), // indigo  → violet
        ("#0F766E", "#0369A1"), // teal    → blue
        ("#047857", "#3F6212"), // green   → moss
        ("#B45309", "#B91C1C"), // amber   → red
        ("#BE123C", "#7E22CE"), // rose    → purple
        ("#0369A1", "#4338CA"), // sky     → indigo
        ("#334155", "#0F172A"), // slate   → ink
        ("#C2410C", "#9A3412")  // orange  → brick
    ];

    /// <summary>
    /// Shared per-swatch brushes, allocated once instead of on every swatch cell rebuild.
    /// </summary>
    public static IBrush Swatch0 { get; } = TileBrush(0);
    public static IBrush Swatch1 { get; } = TileBrush(1);
    public static IBrush Swatch2 { get; } = TileBrush(2);
    public static IBrush Swatch3 { get; } = TileBrush(3);
    public static IBrush Swatch4 { get; } = TileBrush(4);
    public static IBrush Swatch5 { get; } = TileBrush(5);
    public static IBrush Swatch6 { get; } = TileBrush(6);
    public static IBrush Swatch7 { get; } = TileBrush(7);

    public BuildIconViewModel(string glyph, int colorIndex, Bitmap? customImage = null)
    {
        // Unknown or mismatched-case glyph names become "cube", so Glyph always holds a list
        // member.
        Glyph = Glyphs.Contains(glyph) ? glyph : Glyphs[0];
        // Out-of-range stored indexes are clamped rather than rejected, e.g. 12 becomes 7 and -3
        // becomes 0.
        ColorIndex = Math.Clamp(colorIndex, 0, Palettes.Count - 1);
        CustomImage = customImage;
    }

    [ObservableProperty]
    public partial string Glyph { get; set; }

    [ObservableProperty]
    public partial int ColorIndex { get; set; }

    /// <summary>Display-sized custom artwork; when set, tiles render it instead of the color+glyph tile.</summary>
    [ObservableProperty]
    public partial Bitmap? CustomImage { get; set; }

    public bool HasCustomImage => CustomImage is not null;

    public bool ShowGlyph => CustomImage is null;

    /// <summary>
    /// Background is computed, not stored, so its change must be raised by hand or bound tiles keep
    /// the old gradient.
    /// </summary>
    partial void OnColorIndexChanged(int value) => OnPropertyChanged(nameof(Background));

    /// <summary>
    /// Both flags derive from CustomImage and must be refreshed together so glyph and image are
    /// never shown or hidden at once.
    /// </summary>
    partial void OnCustomImageChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(HasCustomImage));
        OnPropertyChanged(nameof(ShowGlyph));
    }

    /// <summary>
    /// Builds a new brush on every read; the static Swatch brushes are the shared instances.
    /// </summary>
    public IBrush Background => TileBrush(ColorIndex);

    public static IBrush TileBrush(int colorIndex)
    {
        // Clamping here makes any int valid, so callers can pass unchecked indexes.
        var (start, end) = Palettes[Math.Clamp(colorIndex, 0, Palettes.Count - 1)];
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = [new GradientStop(Color.Parse(start), 0), new GradientStop(Color.Parse(end), 1)]
        };
    }

    /// <summary>
    /// Builds the icon from profile metadata, falling back to a loader-based glyph and a
    /// deterministic palette, and decodes the custom icon image when the metadata points to it.
    /// </summary>
    public static BuildIconViewModel For(GameInstanceProfile profile, bool isServer)
    {
        var metadata = profile.Metadata;

        // A stored glyph counts only if it is in Glyphs; anything else falls back to the loader
        // default.
        string glyph = metadata.TryGetValue(GlyphKey, out var storedGlyph) && Glyphs.Contains(storedGlyph)
            ? storedGlyph
            : DefaultGlyph(profile.Instance.Loader, isServer);

        // Any parsable integer is accepted here even if out of range, because the constructor
        // clamps it later.
        int color = metadata.TryGetValue(ColorKey, out var storedColor) && int.TryParse(storedColor, out var swatch)
            ? swatch
            : StableIndex(profile.Instance.Id, Palettes.Count);

        Bitmap? customImage = null;
        // The stored value acts as a flag that must equal ImageFileName exactly; the path is
        // always built from the fixed name, never from the stored text.
        if (metadata.TryGetValue(ImageKey, out var storedImage) && storedImage == ImageFileName)
        {
            customImage = TryLoad(Path.Combine(profile.Instance.Directory, ImageFileName));
        }

        return new BuildIconViewModel(glyph, color, customImage);
    }

    /// <summary>
    /// Servers get "castle" whatever the loader; otherwise the loader is trimmed and lowercased, so
    /// " Fabric " maps to "gear" and unknown loaders to "cube".
    /// </summary>
    public static string DefaultGlyph(string loader, bool isServer) => isServer ? "castle" :
        loader.Trim().ToLowerInvariant() switch
        {
            "fabric" => "gear",
            "quilt" => "gem",
            "forge" => "pickaxe",
            "neoforge" => "flame",
            _ => "cube"
        };

    /// <summary>
    /// Gives the same index for the same Guid on every run, so a build without a stored color keeps
    /// its palette; count must be positive.
    /// </summary>
    public static int StableIndex(Guid id, int count)
    {
        var bytes = id.ToByteArray();
        int hash = 0;
        foreach (var b in bytes)
        {
            // Masking with int.MaxValue clears the sign bit after each step, keeping hash
            // non-negative so the modulo below stays in range.
            hash = (hash * 31 + b) & int.MaxValue;
        }

        // Example with bytes [1, 2] and count 8: hash goes 1, then 1*31+2 = 33, and 33 % 8 = 1.
        return hash % count;
    }

    /// <summary>
    /// Icon preset: files over 512 KiB are refused and decoding targets a 128-pixel width.
    /// </summary>
    public static Bitmap? TryLoad(string path) => TryLoad(path, maxBytes: 512 * 1024, decodeWidth: 128);

    /// <summary>
    /// Decodes a profile's banner sidecar, gated by its banner metadata key and the image quality policy.
    /// </summary>
    public static Bitmap? LoadBanner(GameInstanceProfile profile)
    {
        // Returns null unless pictures are enabled and the banner key names exactly the fixed
        // sidecar file.
        if (!ImageQualityPolicy.LoadsPictures
            || !profile.Metadata.TryGetValue(BannerKey, out var file)
            || file != BannerFileName)
        {
            return null;
        }

        // Banners allow up to 8 MiB, far above the icon cap.
        return TryLoad(Path.Combine(profile.Instance.Directory, BannerFileName), maxBytes: 8 * 1024 * 1024, decodeWidth: ImageQualityPolicy.Width(640));
    }

    /// <summary>
    /// Returns null for a missing file, an oversized file or any of the listed exception types;
    /// other exceptions propagate to the caller.
    /// </summary>
    public static Bitmap? TryLoad(string path, long maxBytes, int decodeWidth)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var info = new FileInfo(path);
            // Checking the size before decoding avoids reading oversized files; the same cap is
            // also passed to the decoder.
            if (info.Length > maxBytes)
            {
                return null;
            }

            return ImageSafety.DecodeFileToWidth(path, maxBytes, decodeWidth, ImageSafety.PlayerPictures);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or NotSupportedException or InvalidDataException)
        {
            return null;
        }
    }
}
