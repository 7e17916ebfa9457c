/*
 * Holds the fixed set of color role names, a membership test, the roles shielded from theme
 * repainting, and the prefixes that turn a role into a color or brush resource key.
 */
namespace SyneNix.Theming.Models;

/// <summary>Canonical theme roles. Prefixed with `Ft.Color.` they are the resource keys themes may override.</summary>
public static class ThemeRoles
{
    /// <summary>
    /// The first entry matters: AppearanceResources looks for Ft.Color.Background.App to recognise
    /// an inline palette dictionary, so moving another role first changes which dictionaries count
    /// as palettes.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [
        "Background.App", "Background.Primary", "Background.Secondary", "Background.Tertiary",
        "Background.Surface", "Background.Elevated", "Background.Card", "Background.Card.Hover",
        "Background.Card.Selected", "Background.Input", "Background.Input.Hover",
        "Background.Input.Focused", "Background.Overlay", "Background.Scrim",
        "Text.OnScrim",
        "Background.Console", "Text.Console",
        "Background.Modal", "Background.Tooltip",
        "Background.Brand", "Background.Danger", "Background.Success", "Background.Warning", "Background.Info",
        "Text.Primary", "Text.Secondary", "Text.Tertiary", "Text.Muted", "Text.Disabled", "Text.Inverse",
        "Text.Brand", "Text.Danger", "Text.Success", "Text.Warning", "Text.Info", "Text.Link", "Text.Link.Hover",
        "Stroke.Subtle", "Stroke.Default", "Stroke.Strong", "Stroke.Focus",
        "Stroke.Brand", "Stroke.Danger", "Stroke.Success", "Stroke.Warning", "Stroke.Info",
        "Stroke.Input", "Stroke.Input.Focused", "Stroke.Divider",
        "Interactive.Primary", "Interactive.Primary.Hover", "Interactive.Primary.Pressed", "Interactive.Primary.Disabled",
        "Interactive.Secondary", "Interactive.Secondary.Hover", "Interactive.Secondary.Pressed", "Interactive.Secondary.Disabled",
        "Interactive.Ghost", "Interactive.Ghost.Hover",
        "Interactive.Danger", "Interactive.Danger.Hover", "Interactive.Danger.Pressed",
        "Status.Online", "Status.Offline", "Status.Busy", "Status.Loading",
        "Status.Success", "Status.Warning", "Status.Error", "Status.Info",
        "Launch.Ready", "Launch.Checking", "Launch.Downloading", "Launch.Error",
        "Server.Online", "Server.Offline", "Server.Maintenance",
        "Mod.Compatible", "Mod.Conflict", "Mod.MissingDependency",
        "Java.Valid", "Java.Invalid",
    ];

    /// <summary>
    /// Built from All with ordinal comparison, so IsRole is case-sensitive: "text.primary" is not a
    /// role.
    /// </summary>
    private static readonly HashSet<string> Known = new(All, StringComparer.Ordinal);

    /// <summary>Roles a theme may never repaint — the launcher's error/warning signals stay truthful.</summary>
    public static IReadOnlySet<string> Protected { get; } = new HashSet<string>(StringComparer.Ordinal) {
        "Text.Danger", "Background.Danger", "Stroke.Danger",
        "Interactive.Danger", "Interactive.Danger.Hover", "Interactive.Danger.Pressed",
        "Status.Error", "Launch.Error",
        // Warnings render small text on a pale amber tint — a brightened gold fails contrast,
        // and a pale Text.Warning adds a close yellow/amber pair — so the family stays fixed.
        "Text.Warning", "Background.Warning",
    };

    /// <summary>
    /// Prefix plus role gives the resource key, for example Ft.Color.Text.Primary;
    /// AppearanceResources builds these keys from literal strings, so changing the constants does
    /// not change its keys.
    /// </summary>
    public const string ColorPrefix = "Ft.Color.";
    /// <summary>
    /// SetRoles writes a brush key beside each color key so brush-bound controls follow an override
    /// too.
    /// </summary>
    public const string BrushPrefix = "Ft.Brush.";
    /// <summary>
    /// Membership only: a role in Protected still passes, so keeping protected roles fixed is up to
    /// the caller.
    /// </summary>
    public static bool IsRole(string role) => Known.Contains(role);
}
