using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using SyneNix.Theming.Models;

namespace SyneNix.Theming.Avalonia;

/// <summary>
/// The runtime appearance surface.
///
/// The palette, the shape and every override live in resource dictionaries merged on the
/// Application, and every change swaps exactly one of those dictionaries.
/// </summary>
public static class AppearanceResources
{
    private const string PaletteFolder = "/Assets/Styles/Tokens/Colors.Semantic.";
    private const string ShapeLayer = "shape";
    /// <summary>
    /// Keyed by layer name, holding the exact dictionary instance merged on the application;
    /// removal from the merged list works on that instance.
    /// </summary>
    private static readonly Dictionary<string, ResourceDictionary> Layers = new(StringComparer.Ordinal);

    /// <summary>Candidate radius sets, one value for each key in <see cref="RadiusKeys"/>.</summary>
    private static readonly Dictionary<string, double[]> Shapes = new(StringComparer.Ordinal) {
        ["square"] = [0, 0, 1, 2, 3, 4, 6],
        ["small"] = [0, 1, 3, 5, 8, 10, 14],
        ["soft"] = [0, 2, 4, 8, 12, 16, 24],
    };
    private static readonly string[] RadiusKeys = ["None", "XSmall", "Small", "Medium", "Large", "XLarge", "2XLarge"];

    public static string AssemblyName { get; set; } = "SyneNix.App";
    public static string CurrentPalette { get; private set; } = BuiltinThemes.Default.Palette;

    public static void ApplyPalette(string palette)
    {
        var resources = Application.Current?.Resources;
        if (resources == null)
            return;
        var merged = resources.MergedDictionaries;
        // Recognises the palette whether it is a ResourceInclude from the palette folder or a
        // plain dictionary that is not a registered layer.
        var slot = merged.FirstOrDefault(IsPaletteSlot);
        var include = new ResourceInclude(new Uri($"avares://{AssemblyName}/")) {
            Source = new Uri($"avares://{AssemblyName}{PaletteFolder}{palette}.axaml")
        };
        // The first palette goes to index 0 so every later dictionary overrides it; a later
        // palette replaces the old one in place and keeps that position.
        if (slot == null)
            merged.Insert(0, include);
        else
            merged[merged.IndexOf(slot)] = include;
        CurrentPalette = palette;
        // An override layer registered BEFORE the palette merged was shadowed by it; re-append
        // every live layer so its equal-key entries win from here on.
        foreach (var layer in Layers.Values.ToList())
        {
            merged.Remove(layer);
            merged.Add(layer);
        }
    }

    /// <summary>The radius scale is deliberately theme-independent so cards, dialogs and controls
    /// keep one surface system even when colors and assets change.</summary>
    public static void ApplyShape(string radius)
    {
        // Unknown names and "soft" install no layer, so the radii come from the base resources.
        if (!Shapes.TryGetValue(radius, out var corners) || radius == "soft") {
            RemoveLayer(ShapeLayer);
            return;
        }
        var layer = new ResourceDictionary();
        // Each corners array has one value per RadiusKeys entry, e.g. "small" sets
        // Ft.Radius.Medium to 5.
        for (var index = 0; index < RadiusKeys.Length; index++)
            layer[$"Ft.Radius.{RadiusKeys[index]}"] = new CornerRadius(corners[index]);
        SetLayer(ShapeLayer, layer);
    }

    /// <summary>Installs role color overrides as a top layer containing BOTH
    /// the color and the brush for each role. Unknown roles are skipped; an empty set removes the layer.</summary>
    public static void SetRoles(string layerName, IReadOnlyDictionary<string, RgbColor> roles)
    {
        // An empty set clears the layer rather than installing an empty one.
        if (roles.Count == 0) {
            RemoveLayer(layerName);
            return;
        }
        var layer = new ResourceDictionary();
        foreach (var (role, color) in roles)
            if (ThemeRoles.IsRole(role)) {
                var avaloniaColor = Color.FromRgb(color.R, color.G, color.B);
                layer[$"Ft.Color.{role}"] = avaloniaColor;
                layer[$"Ft.Brush.{role}"] = new SolidColorBrush(avaloniaColor);
            }
        SetLayer(layerName, layer);
    }

    /// <summary>Full resource overrides for keys beyond the role set, installed as one layer.</summary>
    public static void SetResources(string layerName, IReadOnlyDictionary<string, object> resources)
    {
        var layer = new ResourceDictionary();
        foreach (var (key, resource) in resources)
            layer[key] = resource;
        SetLayer(layerName, layer);
    }

    public static void RemoveLayer(string layerName)
    {
        if (!Layers.Remove(layerName, out var previous))
            return;
        // The layer leaves the registry even when no application exists.
        Application.Current?.Resources.MergedDictionaries.Remove(previous);
    }

    public static void ResetAll()
    {
        foreach (var name in Layers.Keys.ToList())
            RemoveLayer(name);
        ApplyPalette(BuiltinThemes.Default.Palette);
    }

    public static RgbColor? Current(string role)
    {
        if (Application.Current?.TryFindResource($"Ft.Color.{role}", out var resource) == true && resource is Color color)
            return new RgbColor(color.R, color.G, color.B);
        return null;
    }

    private static void SetLayer(string layerName, ResourceDictionary layer)
    {
        // With no application the layer is not recorded either, so a later ApplyPalette will not
        // re-append it.
        var merged = Application.Current?.Resources.MergedDictionaries;
        if (merged == null)
            return;
        // The old instance is removed first, so the new one lands at the end, above every other
        // merged dictionary.
        if (Layers.Remove(layerName, out var previous))
            merged.Remove(previous);
        Layers[layerName] = layer;
        merged.Add(layer);
    }

    private static bool IsPaletteSlot(IResourceProvider provider)
    {
        return provider switch {
            ResourceInclude { Source: { } source } => source.OriginalString.Contains(PaletteFolder, StringComparison.Ordinal),
            ResourceDictionary dictionary when !Layers.ContainsValue(dictionary) && dictionary.ContainsKey($"Ft.Color.{ThemeRoles.All[0]}") => true,
            _ => false
        };
    }

    /// <summary>The full color vector a palette resource defines.</summary>
    public static IReadOnlyDictionary<string, RgbColor> PaletteColors(string palette)
    {
        var colors = new Dictionary<string, RgbColor>(StringComparer.Ordinal);
        // Loads a fresh copy from the assets instead of reading the merged palette. A result that
        // is not a dictionary yields an empty map.
        if (AvaloniaXamlLoader.Load(new Uri($"avares://{AssemblyName}{PaletteFolder}{palette}.axaml")) is not IResourceDictionary dictionary)
            return colors;
        foreach (var role in ThemeRoles.All)
            if (dictionary.TryGetResource($"Ft.Color.{role}", null, out var resource) && resource is Color value)
                colors[role] = new RgbColor(value.R, value.G, value.B);
        return colors;
    }
    /// <summary>
    /// Alpha is dropped, e.g. (255, 128, 0) gives "#FF8000".
    /// </summary>
    public static string ToHex(Color color) => string.Create(CultureInfo.InvariantCulture, $"#{color.R:X2}{color.G:X2}{color.B:X2}");
}
