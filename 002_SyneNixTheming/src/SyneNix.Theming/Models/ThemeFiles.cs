using System.Text.Json;
using System.Text.RegularExpressions;
using SyneNix.Core.Localization;

namespace SyneNix.Theming.Models;

/// <summary>
/// A user theme: a built-in base theme, the role colours it repaints and its layout choices.
/// </summary>
public sealed record ThemeFile(
    string Id,
    string Name,
    string Base,
    IReadOnlyDictionary<string, RgbColor> Colors,
    string Radius,
    string Density,
    string HeadingFont);

/// <summary>The theme read from a document, or why it was refused.</summary>
public sealed record ThemeFileParseResult(ThemeFile? Theme, string? Error);

/// <summary>
/// The portable theme document: export, validated import, and the ids a profile refers to user themes by.
/// </summary>
public static partial class ThemeFiles
{
    /// <summary>
    /// Documents with a higher schema are refused on import. Equal, lower or missing (0) schemas
    /// are accepted.
    /// </summary>
    public const int CurrentSchema = 1;
    private const string UserPrefix = "user:";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    /// <summary>Lower-case letters and digits, split by single dots or hyphens; safe as a file name.</summary>
    public static bool IsValidId(string? id) => id is { Length: <= 64 } && IdPattern().IsMatch(id);

    /// <summary>The user theme id of a profile's theme ("user:&lt;id&gt;"), null for a built-in one.</summary>
    public static string? UserThemeId(string? theme) =>
        theme is not null && theme.StartsWith(UserPrefix, StringComparison.Ordinal) && IsValidId(theme[UserPrefix.Length..])
            ? theme[UserPrefix.Length..]
            : null;

    public static string Export(ThemeFile theme) =>
        JsonSerializer.Serialize(new ThemeDocument(
            CurrentSchema,
            theme.Id,
            theme.Name,
            theme.Base,
            theme.Colors.ToDictionary(pair => pair.Key, pair => pair.Value.ToString(), StringComparer.Ordinal),
            theme.Radius,
            theme.Density,
            theme.HeadingFont), Json);

    /// <summary>
    /// Reads a theme document. Roles a theme may not repaint and unknown roles are dropped; the text
    /// must stay readable on the app background, with the base palette filling the roles the theme leaves alone.
    /// </summary>
    public static ThemeFileParseResult Parse(byte[] json, Func<string, IReadOnlyDictionary<string, RgbColor>> basePalette)
    {
        ThemeDocument? document;
        try
        {
            document = JsonSerializer.Deserialize<ThemeDocument>(json, Json);
        }
        catch (JsonException)
        {
            // Malformed JSON and a literal null document both end in the same "damaged file"
            // refusal.
            document = null;
        }

        if (document is null)
        {
            return Refuse(Loc.T("Файл темы повреждён."));
        }

        if (document.Schema > CurrentSchema)
        {
            return Refuse(Loc.T("Тема создана более новой версией лаунчера."));
        }

        if (!IsValidId(document.Id))
        {
            return Refuse(Loc.T("У темы недопустимый идентификатор."));
        }

        // The name is trimmed before the length check, so a whitespace-only name is refused.
        string name = document.Name?.Trim() ?? string.Empty;
        if (name.Length is 0 or > 64)
        {
            return Refuse(Loc.T("Название темы: от 1 до 64 символов."));
        }

        BuiltinTheme? builtin = BuiltinThemes.All.FirstOrDefault(theme => theme.Id == document.Base);
        if (builtin is null)
        {
            return Refuse(Loc.T("Тема основана на неизвестной встроенной теме."));
        }

        Dictionary<string, RgbColor> colors = new(StringComparer.Ordinal);
        // Unknown and protected roles are dropped silently. A badly written value on an allowed
        // role refuses the whole theme.
        foreach ((string role, string value) in document.Colors ?? [])
        {
            if (!ThemeRoles.IsRole(role) || ThemeRoles.Protected.Contains(role))
            {
                continue;
            }

            if (!RgbColor.TryParse(value, out RgbColor color))
            {
                return Refuse(Loc.F("Цвет «{0}» темы записан неверно.", role));
            }

            colors[role] = color;
        }

        IReadOnlyDictionary<string, RgbColor> palette = basePalette(builtin.Palette);
        // The check runs only when both roles resolve from the theme or its base palette. It needs
        // 4.5:1, the usual minimum for body text.
        if (Effective("Text.Primary") is { } text && Effective("Background.App") is { } background
            && ThemeContrast.Ratio(text, background) < 4.5)
        {
            return Refuse(Loc.T("Текст темы плохо читается на её фоне."));
        }

        // Radius, density and font pass through AppearanceProfile.Normalize, so missing or unknown
        // values become whatever that method settles on.
        AppearanceProfile layout = new AppearanceProfile
        {
            Radius = document.Radius ?? string.Empty,
            Density = document.Density ?? string.Empty,
            HeadingFont = document.HeadingFont ?? string.Empty,
        }.Normalize();
        // IsValidId already rejected a null id, so the null-forgiving operator holds here.
        return new(new ThemeFile(document.Id!, name, builtin.Id, colors, layout.Radius, layout.Density, layout.HeadingFont), null);

        // A colour the theme sets itself takes precedence over the base palette's colour for that
        // role.
        RgbColor? Effective(string role) =>
            colors.TryGetValue(role, out RgbColor own) ? own : palette.TryGetValue(role, out RgbColor inherited) ? inherited : null;
    }

    private static ThemeFileParseResult Refuse(string error) => new(null, error);

    private sealed record ThemeDocument(
        int Schema,
        string? Id,
        string? Name,
        string? Base,
        Dictionary<string, string>? Colors,
        string? Radius,
        string? Density,
        string? HeadingFont);
}
