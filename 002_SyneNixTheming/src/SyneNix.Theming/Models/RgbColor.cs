/*
 * Parses and prints colours written as "#RRGGBB".
 */
using System.Globalization;

namespace SyneNix.Theming.Models;

/// <summary>8-bit RGB, used for accents and palette fields. No alpha channel on purpose.</summary>
public readonly record struct RgbColor(byte R, byte G, byte B)
{
    public static bool TryParse(string? text, out RgbColor color)
    {
        color = default;
        // The text must be exactly seven characters starting with '#'. On any failure, color stays
        // default, which is black.
        if (text is null || text.Length != 7 || text[0] != '#')
        {
            return false;
        }
        if (!int.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
        {
            return false;
        }
        // Shifts split the parsed value into bytes, so "#1a2b3c" gives R 0x1A, G 0x2B and B 0x3C.
        color = new RgbColor((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    /// <summary>
    /// Always prints uppercase two-digit hex, so parsing and then printing normalises case.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"#{R:X2}{G:X2}{B:X2}");
}
