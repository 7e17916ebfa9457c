/*
 * Binding converter that formats the localization key passed as its string parameter with the
 * bound value, turning null into an empty string. Any other parameter passes the value through
 * unchanged, and converting back throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using SyneNix.Core.Localization;

namespace SyneNix.App.Localization;

public sealed class LocFormat : IValueConverter
{
    public static LocFormat Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return parameter is not string key ? value : Loc.F(key, value ?? string.Empty);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
