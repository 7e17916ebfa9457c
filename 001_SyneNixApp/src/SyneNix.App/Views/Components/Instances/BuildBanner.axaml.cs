/*
 * Maps a string name to a vector glyph from the application's resources, and defines a user
 * control whose glyph size defaults to 120. The converter builds a resource key from the incoming
 * value, looks it up in Application.Current and returns it only if it is a Geometry.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace SyneNix.App.Views.Components.Instances;

public partial class BuildBanner : UserControl
{
    public static readonly StyledProperty<double> GlyphSizeProperty =
        AvaloniaProperty.Register<BuildBanner, double>(nameof(GlyphSize), 120);

    public double GlyphSize
    {
        get => GetValue(GlyphSizeProperty);
        set => SetValue(GlyphSizeProperty, value);
    }

    public BuildBanner()
    {
        InitializeComponent();
    }
}

public sealed class BuildGlyphConverter : IValueConverter
{
    public static readonly BuildGlyphConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Known names map directly. Any other non-empty string gets its first letter upper-cased
        // under a "Build." prefix, so "rocket" becomes "Ft.Icon.Build.Rocket". Null, empty and
        // non-string values fall back to the cube key.
        var key = value switch
        {
            "cube" => "Ft.Icon.Cube",
            "globe" => "Ft.Icon.Globe",
            "star" => "Ft.Icon.Star",
            "package" => "Ft.Icon.Package",
            null        => "Ft.Icon.Cube",
            _           => !string.IsNullOrEmpty(value as string)
                              ? "Ft.Icon.Build." + char.ToUpperInvariant(((string)value!)[0]) + ((string)value!).Substring(1)
                              : "Ft.Icon.Cube",
        };
        // Gives null when there is no running application, when the key is missing, or when the
        // resource is not a Geometry.
        if (Application.Current?.TryFindResource(key, out var res) == true &&
            res is Geometry geom)
            return geom;
        return null;
    }

    /// <summary>
    /// The converter only works one way, so a two-way binding that writes back through it throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
