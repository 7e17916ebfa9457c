/*
 * Turns a theme pack's tokens into a map of Avalonia resources. Each token is tried first as a
 * color, then as a corner radius. A token that matches neither, or whose value fails to parse, is
 * skipped without error. TryGetString and TryGetDouble pull typed values out of the JSON nodes.
 */
using Avalonia;
using Avalonia.Media;
using SyneNix.Theming.Models;
using SyneNix.Theming.Services;
using System.Globalization;
using System.Text.Json.Nodes;

namespace SyneNix.Theming.Avalonia;

public sealed class ThemeResourceDictionaryBuilder
    : IThemeResourceDictionaryBuilder
{
    public IReadOnlyDictionary<string, object> Build(
        ThemePack themePack)
    {
        // Keys compare case-sensitively by ordinal.
        var resources =
            new Dictionary<string, object>(StringComparer.Ordinal);

        foreach (var token in themePack.Tokens)
        {
            if (ThemeTokenNames.IsAllowedColor(
                    token.Key,
                    out var colorKey) &&
                TryGetString(
                    token.Value,
                    out var colorText) &&
                Color.TryParse(colorText, out var color))
            {
                // A valid color token yields two entries: the Color under the token's own key, and
                // a SolidColorBrush under an Ft.Brush. key built from colorKey.
                resources[token.Key] = color;
                resources[$"Ft.Brush.{colorKey}"] =
                    new SolidColorBrush(color);
                // Skips the radius check for a token already stored as a color. A color token
                // whose value fails to parse still falls through to that check.
                continue;
            }

            if (ThemeTokenNames.IsAllowedRadius(token.Key) &&
                TryGetDouble(token.Value, out var radius))
            {
                // The radius is clamped to 0..64, so -3 becomes 0 and 100 becomes 64. The result
                // is used for all four corners.
                resources[token.Key] =
                    new CornerRadius(
                        Math.Clamp(radius, 0, 64));
            }
        }

        return resources;
    }

    private static bool TryGetString(
        JsonNode value,
        out string result)
    {
        result = string.Empty;

        if (value is JsonValue jsonValue &&
            jsonValue.TryGetValue<string>(out var text))
        {
            result = text;
            // An empty or whitespace-only string counts as no value.
            return !string.IsNullOrWhiteSpace(result);
        }

        return false;
    }

    private static bool TryGetDouble(
        JsonNode value,
        out double result)
    {
        result = 0;

        if (value is not JsonValue jsonValue)
            return false;

        if (jsonValue.TryGetValue<double>(out result))
            return true;

        if (jsonValue.TryGetValue<int>(out var int32))
        {
            result = int32;
            return true;
        }

        if (jsonValue.TryGetValue<long>(out var int64))
        {
            result = int64;
            return true;
        }

        if (jsonValue.TryGetValue<decimal>(out var decimalValue))
        {
            result = (double)decimalValue;
            return true;
        }

        // Numbers written as JSON strings are parsed with the invariant culture, so "12.5" gives
        // 12.5 in any locale. On failure this returns false with result 0.
        return
            jsonValue.TryGetValue<string>(out var text) &&
            double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result);
    }
}
