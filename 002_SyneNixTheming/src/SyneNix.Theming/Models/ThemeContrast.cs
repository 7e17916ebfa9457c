using System;

namespace SyneNix.Theming.Models;

/// <summary>
/// WCAG 2 contrast arithmetic for palette colours.
/// </summary>
public static class ThemeContrast
{
	/// <summary>Relative luminance, 0 for black to 1 for white.</summary>
	public static double Luminance(RgbColor color) =>
		0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);

	/// <summary>Contrast ratio of two colours, 1 to 21, whichever is lighter.</summary>
	public static double Ratio(RgbColor first, RgbColor second)
	{
		double a = Luminance(first), b = Luminance(second);
		// Each luminance gets 0.05 added first. For example, white against black gives 1.05 / 0.05
		// = 21, and equal colours give 1.
		return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
	}

	/// <summary>
	/// The colour itself when it already reaches <paramref name="minRatio"/> against
	/// <paramref name="against"/>; otherwise the least shade towards black or white that does
	/// (or that extreme, when even it falls short).
	/// </summary>
	public static RgbColor Ensure(RgbColor color, RgbColor against, double minRatio)
	{
		if (Ratio(color, against) >= minRatio)
		{
			return color;
		}

		RgbColor black = new(0, 0, 0), white = new(255, 255, 255);
		// The shade moves towards whichever extreme contrasts more with the background, so a
		// too-dark text colour on a dark background is lightened.
		double towards = Ratio(white, against) >= Ratio(black, against) ? 1 : -1;
		// Fifty steps of 2% each. The first step that passes is returned, so the colour changes as
		// little as this granularity allows.
		for (int step = 1; step <= 50; step++)
		{
			RgbColor shaded = Shade(color, towards * step / 50.0);
			if (Ratio(shaded, against) >= minRatio)
			{
				return shaded;
			}
		}

		return towards > 0 ? white : black;
	}

	/// <summary>Lightens towards white for a positive amount, darkens towards black for a negative one (-1 to 1).</summary>
	public static RgbColor Shade(RgbColor color, double amount)
	{
		double t = Math.Clamp(Math.Abs(amount), 0, 1);
		byte target = amount >= 0 ? (byte)255 : (byte)0;
		return new(Mix(color.R, target, t), Mix(color.G, target, t), Mix(color.B, target, t));
	}

	/// <summary>
	/// The amount is clamped to 0..1, so the mixed value stays within 0..255 before the byte cast.
	/// </summary>
	private static byte Mix(byte from, byte to, double t) => (byte)Math.Round(from + (to - from) * t);

	private static double Channel(byte value)
	{
		double c = value / 255.0;
		// sRGB channel linearisation. Values at or below 0.03928 use the linear segment, and the
		// rest use the 2.4 power curve.
		return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
	}
}
