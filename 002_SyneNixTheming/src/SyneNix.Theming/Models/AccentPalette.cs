using System;
using System.Collections.Generic;

namespace SyneNix.Theming.Models;

public static class AccentPalette
{
	public static IReadOnlyList<string> Roles { get; } =
	[
		"Interactive.Primary", "Interactive.Primary.Hover", "Interactive.Primary.Pressed",
		"Text.Brand", "Stroke.Brand", "Background.Card.Selected", "Background.Brand"
	];

	/// <summary>
	/// Derives a selected accent while keeping the contrast-grounded page as the base.
	/// </summary>
	public static IReadOnlyDictionary<string, RgbColor> Derive(RgbColor accent, RgbColor page, RgbColor onAccent, RgbColor text)
	{
		// Page luminance picks the shading direction. Light pages darken hover and pressed; dark
		// pages lighten hover and darken pressed.
		var light = ThemeContrast.Luminance(page) >= 0.5;
		// The second pass against the page may move the colour again, so the 4.5:1 ratio with the
		// on-accent colour is re-checked below rather than assumed.
		var primary = ThemeContrast.Ensure(ThemeContrast.Ensure(accent, onAccent, 4.5), page, 3.0);
		if (ThemeContrast.Ratio(primary, onAccent) < 4.5)
		{
			primary = ThemeContrast.Ensure(primary, onAccent, 4.5);
		}

		// Interactive Hover/Pressed must themselves clear 4.5:1 with OnPrimary
		// so label/icon text on the control stays readable across states; the
		// Card.Selected tint below is allowed to sit closer to the page (its
		// border carries the bigger-glyph contrast).
		var hover = Readable(ThemeContrast.Shade(primary, light ? -0.12 : 0.18), onAccent);
		var pressed = Readable(ThemeContrast.Shade(primary, light ? -0.24 : -0.12), onAccent);
		// Short brand text gets no large-text allowance; it needs normal 4.5:1
		// against the proven page before we use the palette.
		var textBrand = ThemeContrast.Ensure(accent, page, 4.5);
		// Example with t = 0.16: a page channel of 255 toward an accent channel of 0 gives
		// round(255 - 255 × 0.16) = round(214.2) = 214. If body text drops below 4.5:1 on this
		// tint, it is retried at half strength.
		var selectedCard = Mix(page, accent, light ? 0.16 : 0.28);
		if (ThemeContrast.Ratio(text, selectedCard) < 4.5)
		{
			selectedCard = Mix(page, accent, light ? 0.08 : 0.14);
		}
		// The stroke is measured against the final card tint, so it must follow the fallback
		// above.
		var strokeBrand = ThemeContrast.Ensure(accent, selectedCard, 3.0);
		return new Dictionary<string, RgbColor>(StringComparer.Ordinal)
		{
			["Interactive.Primary"] = primary, ["Interactive.Primary.Hover"] = hover,
			["Interactive.Primary.Pressed"] = pressed, ["Text.Brand"] = textBrand,
			["Stroke.Brand"] = strokeBrand, ["Background.Card.Selected"] = selectedCard, ["Background.Brand"] = primary
		};
	}

	private static RgbColor Readable(RgbColor color, RgbColor onAccent) => ThemeContrast.Ensure(color, onAccent, 4.5);

	private static RgbColor Mix(RgbColor from, RgbColor to, double t) =>
		new(MixChannel(from.R, to.R, t), MixChannel(from.G, to.G, t), MixChannel(from.B, to.B, t));

	private static byte MixChannel(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);
}
