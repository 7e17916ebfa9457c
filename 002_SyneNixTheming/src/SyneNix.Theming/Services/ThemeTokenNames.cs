/*
 * Holds the fixed token key names and prefixes, and decides which color and radius keys a theme
 * pack may set. The validator calls both predicates.
 */
using System;
using System.Collections.Generic;
using SyneNix.Theming.Models;

namespace SyneNix.Theming.Services;

/// <summary>
/// Known theme token names used by FT Launcher UI.
/// </summary>
public static class ThemeTokenNames
{
	public const string ColorBackground = "Ft.Color.Background.App";
	public const string ColorSurface = "Ft.Color.Background.Surface";
	public const string ColorPrimary = "Ft.Color.Interactive.Primary";
	public const string ColorText = "Ft.Color.Text.Primary";
	public const string BrushPrefix = "Ft.Brush.";
	public const string ColorPrefix = "Ft.Color.";
	public const string RadiusPrefix = "Ft.Radius.";
	public static IReadOnlySet<string> RadiusKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
	{
		"None", "XSmall", "Small", "Medium", "Large", "XLarge", "2XLarge"
	};

	public static bool IsAllowedColor(string key, out string role)
	{
		// For example, "Ft.Color.Text.Primary" yields role "Text.Primary". A key without the
		// prefix yields an empty role and is refused.
		role = key.StartsWith(ColorPrefix, StringComparison.Ordinal) ? key[ColorPrefix.Length..] : string.Empty;
		return role.Length > 0 && ThemeRoles.IsRole(role) && !ThemeRoles.Protected.Contains(role);
	}

	/// <summary>
	/// The suffix must match a listed size exactly: "Ft.Radius.Medium" passes, "Ft.Radius.medium"
	/// fails.
	/// </summary>
	public static bool IsAllowedRadius(string key) => key.StartsWith(RadiusPrefix, StringComparison.Ordinal) && RadiusKeys.Contains(key[RadiusPrefix.Length..]);
}
