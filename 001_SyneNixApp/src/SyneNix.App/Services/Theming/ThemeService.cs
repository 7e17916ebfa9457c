using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using SyneNix.Core.Models.Settings;
using SyneNix.Theming.Avalonia;
using SyneNix.Theming.Models;

namespace SyneNix.App.Services.Theming;

/// <summary>
/// The default members are no-ops returning a fresh profile, so an implementation only has to
/// support theme switching.
/// </summary>
public interface IThemeService
{
    FtThemeKind CurrentTheme { get; }

    void ApplyTheme(FtThemeKind theme);

    /// <summary>Текущий акцент (id из <see cref="ThemeService.Accents"/> или кастомный #RRGGBB).</summary>
    string CurrentAccent => "default";

    void ApplyAccent(string accentId)
    {
    }

    /// <summary>Текущий профиль внешнего вида.</summary>
    AppearanceProfile Profile => new();

    /// <summary>Загружает профиль. Вызывать до первого окна — до
    /// <see cref="ApplyTheme"/>, иначе первый кадр покажет встроенную тему.</summary>
    Task<AppearanceProfile> LoadProfileAsync(LauncherSettings settings, CancellationToken cancellationToken)
        => Task.FromResult(new AppearanceProfile());

    /// <summary>Применяет профиль к готовому тему-сервису (при смене темы в приложении).
    /// Сам не сохраняет — за этим <see cref="SaveProfileAsync"/>.</summary>
    void ApplyProfile(AppearanceProfile profile)
    {
    }

    Task SaveProfileAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Набор и порядок блоков главного меню.</summary>
    void SetHome(IReadOnlyList<HomeBlock> blocks)
    {
    }

    void SetSound(bool enabled, int volume, bool quietInGame)
    {
    }

    void ApplyNav(string nav)
    {
    }

    /// <summary>Плотность и геометрия интерфейса.</summary>
    void ApplyLayout(string density, string radius, string headingFont)
    {
    }

    /// <summary>Сбрасывает весь внешний вид: тему, плотность, геометрию и акцент.</summary>
    Task ResetAppearanceAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Активная кастомная тема (для показа имени в окне), иначе null.</summary>
    ThemeFile? CustomTheme => null;

    /// <summary>Применяет пользовательскую тему по её данным (в памяти, без записи на диск) —
    /// редактор показывает тему до сохранения. Задаёт и неизменную основу, и переопределения.</summary>
    void ApplyCustomTheme(ThemeFile theme)
    {
    }

    /// <summary>Сохраняет тему на диск.</summary>
    Task SaveCustomThemeAsync(ThemeFile theme, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Снимок активного вида как новая тема: то, что сейчас на экране, — основа и цвета.
    /// Не сохраняет и не делает активной.</summary>
    ThemeFile ExportCurrent(string name)
        => new("user.my-theme", name, "builtin:graphite", new Dictionary<string, RgbColor>(), "soft", "normal", "inter");
}

/// <summary>Переключает глобальные ресурсы палитры интерфейса.</summary>
public sealed class ThemeService(AppearanceProfileStore? store = null, AppearanceThemeStore? themes = null) : IThemeService
{
    /// <summary>
    /// Both stores are optional. Without them, the profile is migrated from settings and saving
    /// does nothing.
    /// </summary>
    private AppearanceProfileStore? _store = store;
    private AppearanceThemeStore? _themes = themes;

    /// <summary>Слой акцентной палитры — поверх ресурсов текущей темы.</summary>
    public const string AccentLayer = "accent";

    /// <summary>Слой кастомной темы — поверх палитры основы.</summary>
    public const string CustomLayer = "custom";

    /// <summary>
    /// May stay set after the profile has switched to a built-in theme; CustomTheme checks the
    /// profile before returning it.
    /// </summary>
    private ThemeFile? _custom;

    /// <summary>Кастомная тема применена только если профиль ссылается на неё: без этого
    /// экспорт показывал бы оформление, которого в данный момент нет на экране.</summary>
    public ThemeFile? CustomTheme
    {
        get
        {
            var id = ThemeFiles.UserThemeId(Profile.Theme);
            return id is not null && _custom?.Id == id ? _custom : null;
        }
    }

    /// <summary>Слой шрифта заголовков — поверх встроенного шрифта, для фирменных тем.</summary>
    public const string HeadingFontLayer = "heading-font";

    /// <summary>Готовые акценты. Верхний — «взять у темы».</summary>
    public static readonly IReadOnlyList<string> Accents = ["default", "teal", "emerald", "amber", "rose", "sky"];

    public FtThemeKind CurrentTheme { get; private set; }

    public AppearanceProfile Profile { get; private set; } = new();

    /// <summary>Применяет всю тему: палитра из ресурсов, класс на окно и акцент. Сбрасывает
    /// кастомные переопределения, иначе остаток прошлой темы затмит новый выбор.</summary>
    public void ApplyTheme(FtThemeKind theme)
    {
        // Throws instead of returning early as ApplyLayout and ApplyAccent do, because the palette
        // and variant need a running application.
        if (global::Avalonia.Application.Current is null)
            throw new System.InvalidOperationException("Application.Current is null. Theme can be applied only after Avalonia application initialization.");

        // The custom layer is dropped first. ApplyCustomTheme puts it back only after this method
        // returns.
        AppearanceResources.RemoveLayer(CustomLayer);

        AppearanceResources.ApplyPalette(MapThemeName(theme));

        global::Avalonia.Application.Current.RequestedThemeVariant = IsLight(theme)
            ? ThemeVariant.Light
            : ThemeVariant.Dark;

        if (global::Avalonia.Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
        {
            // Every theme class is set, false for all but the current one, so exactly one
            // ft-theme-* class stays on the window. Without a main window, no class is set.
            foreach (var kind in Enum.GetValues<FtThemeKind>())
                window.Classes.Set("ft-theme-" + MapThemeName(kind).ToLowerInvariant(), kind == theme);
        }

        CurrentTheme = theme;
        // This writes the built-in id into the profile; ApplyCustomTheme replaces it with the
        // user: id afterwards.
        Profile = Profile with { Theme = BuiltinThemes.FromLegacy(MapThemeName(theme)).Id };
        // The accent is re-applied because its colours depend on CurrentTheme and on the new
        // theme's background and text roles.
        ApplyAccent(CurrentAccent);
        ApplyHeadingFont();
    }

    /// <summary>Применяет профиль целиком: тему, плотность, геометрию и навигацию.
    /// Используется для запуска и изменения профиля внутри приложения.</summary>
    public void ApplyProfile(AppearanceProfile profile)
    {
        var normalized = profile.Normalize();
        Profile = normalized;
        // Must come before ApplyTheme, which re-applies CurrentAccent.
        CurrentAccent = normalized.Accent;

        var customId = ThemeFiles.UserThemeId(normalized.Theme);
        // The custom theme applies only if it is already in memory with the same id; otherwise
        // Find picks a built-in theme.
        if (customId is not null && _custom?.Id == customId)
            ApplyCustomTheme(_custom);
        else
            ApplyTheme(Parse(BuiltinThemes.Find(normalized.Theme).LegacyId));
        // Runs after the theme because ApplyHeadingFont reads CurrentTheme.
        ApplyLayout(normalized.Density, normalized.Radius, normalized.HeadingFont);
        ApplyNav(normalized.Nav);
    }

    /// <summary>Настройки звука; записываются в профиль.</summary>
    public void SetSound(bool enabled, int volume, bool quietInGame)
        => Profile = (Profile with { SoundEnabled = enabled, SoundVolume = volume, SoundQuietInGame = quietInGame }).Normalize();

    /// <summary>Раскладка навигации.</summary>
    public void ApplyNav(string nav)
    {
        // Normalize decides which values are allowed. Only "top" sets the window class.
        var resolved = (Profile with { Nav = nav }).Normalize().Nav;
        Profile = Profile with { Nav = resolved };
        if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            window.Classes.Set("ft-nav-top", resolved == "top");
    }

    /// <summary>Сохраняет кастомную тему на диск.</summary>
    public Task SaveCustomThemeAsync(ThemeFile theme, CancellationToken cancellationToken)
        => _themes?.SaveAsync(theme, cancellationToken) ?? Task.CompletedTask;

    public void ApplyCustomTheme(ThemeFile theme)
    {
        _custom = theme;
        // ApplyTheme применяет текущий акцент: акцент обнуляется первым,
        // чтобы он не лёг поверх цветов своей темы.
        CurrentAccent = "default";
        ApplyTheme(Parse(BuiltinThemes.Find(theme.Base).LegacyId));
        // Set after ApplyTheme, because ApplyTheme removes this layer.
        AppearanceResources.SetRoles(CustomLayer, theme.Colors);
        // Set after ApplyTheme, which has just written the built-in base id into Theme.
        Profile = Profile with { Theme = "user:" + theme.Id, Accent = "default" };
    }

    /// <summary>Снимок активного вида: все изменяемые роли текущими значениями — вместе с
    /// эффективной основой.</summary>
    public ThemeFile ExportCurrent(string name)
    {
        var colors = new Dictionary<string, RgbColor>(StringComparer.Ordinal);
        // Protected roles are never exported, and roles with no current value are left out.
        foreach (var role in ThemeRoles.All.Where(role => !ThemeRoles.Protected.Contains(role)))
        {
            if (AppearanceResources.Current(role) is { } color)
                colors[role] = color;
        }

        var profile = Profile;
        var basedOn = CustomTheme?.Base ?? BuiltinThemes.FromLegacy(MapThemeName(CurrentTheme)).Id;
        // Invariant culture keeps the id digits the same under any locale; precision is to the
        // minute.
        var stamp = DateTimeOffset.Now.ToString("yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture);
        return new ThemeFile("user.my-" + stamp, name, basedOn, colors,
            profile.Radius, profile.Density, profile.HeadingFont);
    }

    /// <summary>Палитра основы — чистое соответствие имени палитры и словаря.</summary>
    public static IReadOnlyDictionary<string, RgbColor> BasePalette(string palette)
        => AppearanceResources.PaletteColors(palette);

    public void SetHome(IReadOnlyList<HomeBlock> blocks)
        => Profile = (Profile with { Home = blocks }).Normalize();

    /// <summary>Плотность и геометрия — две оси одного слоя «Вид»; каждая независима.</summary>
    public void ApplyLayout(string density, string radius, string headingFont)
    {
        // All three are normalized together, and only these fields are copied back to the profile.
        var resolved = (Profile with { Density = density, Radius = radius, HeadingFont = headingFont }).Normalize();
        Profile = Profile with { Density = resolved.Density, Radius = resolved.Radius, HeadingFont = resolved.HeadingFont };

        // The profile is already updated, so the choice is kept even without Avalonia.
        if (global::Avalonia.Application.Current is null)
            return;

        if (global::Avalonia.Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
        {
            // Any other density value clears both classes.
            window.Classes.Set("ft-density-compact", resolved.Density == "compact");
            window.Classes.Set("ft-density-comfortable", resolved.Density == "comfortable");
        }

        AppearanceResources.ApplyShape(resolved.Radius);
        ApplyHeadingFont();
    }

    private void ApplyHeadingFont()
    {
        if (global::Avalonia.Application.Current is null)
            return;

        // Только «система» переопределяет шрифт: остальные режимы держат фирменный шрифт темы.
        FontFamily? font;
        // Pixel and Showcase use bundled fonts. Other themes remove the layer and fall back to the
        // base heading font.
        if (Profile.HeadingFont == "system")
        {
            font = FontManager.Current.DefaultFontFamily;
        }
        else
        {
            font = CurrentTheme switch
            {
                FtThemeKind.Pixel => new FontFamily("avares://SyneNix.App/Assets/Fonts#Pixelify Sans"),
                FtThemeKind.Showcase => new FontFamily("avares://SyneNix.App/Assets/Fonts#Unbounded"),
                _ => null
            };
        }

        if (font is null)
        {
            AppearanceResources.RemoveLayer(HeadingFontLayer);
            return;
        }

        AppearanceResources.SetResources(HeadingFontLayer, new Dictionary<string, object>
        {
            ["Ft.FontFamily.Heading"] = font
        });
    }

    /// <summary>Читает профиль (миграция с прежних настроек при отсутствии хранилища).
    /// Если пользовательская тема не прочитана, берётся встроенная тема по умолчанию.</summary>
    public async Task<AppearanceProfile> LoadProfileAsync(LauncherSettings settings, CancellationToken cancellationToken)
    {
        // Without a store, the profile is migrated from settings on every load.
        var profile = _store is null ? AppearanceProfileStore.Migrate(settings) : await _store.LoadAsync(settings, cancellationToken);

        var customId = ThemeFiles.UserThemeId(profile.Theme);
        if (customId is null)
            return profile;

        // The base palette resolver lets the store fill in colours from the theme's base. If the
        // theme is missing, the profile falls back to the default built-in theme.
        _custom = _themes is null ? null : await _themes.LoadAsync(customId, BasePalette, cancellationToken);
        return _custom is null ? profile with { Theme = BuiltinThemes.Default.Id } : profile;
    }

    public Task SaveProfileAsync(CancellationToken cancellationToken)
        => _store?.SaveAsync(Profile, cancellationToken) ?? Task.CompletedTask;

    /// <summary>Кнопка «Сбросить внешний вид».</summary>
    public async Task ResetAppearanceAsync(CancellationToken cancellationToken)
    {
        // Layers and _custom are cleared before ApplyProfile, so the defaults cannot pick the old
        // custom theme back up.
        AppearanceResources.ResetAll();
        _custom = null;
        ApplyProfile(new());
        await SaveProfileAsync(cancellationToken);
    }

    /// <summary>Текущий акцент (id из <see cref="Accents"/> или кастомный #RRGGBB).</summary>
    public string CurrentAccent { get; private set; } = "default";

    /// <summary>Приводит акцент к id готовой палитры или к канонической форме RGB;
    /// всё прочее — «default».</summary>
    public static string ParseAccent(string? id)
    {
        // Preset ids match exactly, untrimmed. Anything else is trimmed and parsed as RGB, then
        // returned in canonical form.
        if (id is not null && Accents.Contains(id))
            return id;

        return RgbColor.TryParse(id?.Trim(), out var rgb) ? rgb.ToString() : "default";
    }

    /// <summary>Применяет акцент. Добавляет акцентный слой к активной теме — смена ресурса палитры.</summary>
    public void ApplyAccent(string accentId)
    {
        var id = AppearanceProfile.NormalizeAccent(ParseAccent(accentId));
        CurrentAccent = id;
        // Stored before the Avalonia check, so the choice survives without a running application.
        Profile = Profile with { Accent = id };

        if (global::Avalonia.Application.Current is null)
            return; // тесты не поднимают Avalonia: выбор и профиль уже сохранены

        var roles = new Dictionary<string, RgbColor>(StringComparer.Ordinal);
        if (RgbColor.TryParse(id, out var custom))
        {
            // A custom accent needs all three theme roles. If any is missing, the method returns
            // and the previous accent layer stays in place.
            if (AppearanceResources.Current("Background.App") is not { } appBackground
                || AppearanceResources.Current("Text.Inverse") is not { } actionText
                || AppearanceResources.Current("Text.Primary") is not { } primaryText)
            {
                return;
            }

            // Из одного исходного цвета выводятся состояния с учётом фона и текста темы.
            foreach (var (role, color) in AccentPalette.Derive(custom, appBackground, actionText, primaryText))
                roles[role] = color;
        }
        else if ((CurrentTheme switch { FtThemeKind.Dark => DarkAccents, FtThemeKind.Light => LightAccents, _ => null })
                 ?.GetValueOrDefault(id) is { } colors)
        {
            // Готовый акцент: роли берутся из таблицы тёмной или светлой темы.
            for (var i = 0; i < AccentKeys.Length; i++)
                roles[AccentKeys[i]] = RgbColor.TryParse(colors[i], out var roleColor) ? roleColor : default;
        }

        // Пустой набор снимает акцентный слой — «взять у темы» возвращается к цветам темы.
        AppearanceResources.SetRoles(AccentLayer, roles);
    }

    /// <summary>
    /// Seven entries per accent, in AccentKeys order. LightAccents follows the same layout.
    /// </summary>
    private static readonly Dictionary<string, string[]> DarkAccents = new()
    {
        // interactive, hover, pressed, brand, stroke, selected, brand background
        ["teal"] = ["#2DD4BF", "#5EEAD4", "#14B8A6", "#5EEAD4", "#2DD4BF", "#134E4A", "#0D9488"],
        ["emerald"] = ["#34D399", "#6EE7B7", "#10B981", "#6EE7B7", "#34D399", "#064E3B", "#059669"],
        ["amber"] = ["#FBBF24", "#FCD34D", "#F59E0B", "#FCD34D", "#FBBF24", "#78350F", "#D97706"],
        ["rose"] = ["#FB7185", "#FDA4AF", "#F43F5E", "#FDA4AF", "#FB7185", "#881337", "#E11D48"],
        ["sky"] = ["#38BDF8", "#7DD3FC", "#0EA5E9", "#7DD3FC", "#38BDF8", "#0C4A6E", "#0284C7"]
    };

    private static readonly Dictionary<string, string[]> LightAccents = new()
    {
        ["teal"] = ["#0F766E", "#115E59", "#134E4A", "#0F766E", "#0D9488", "#CCFBF1", "#0D9488"],
        ["emerald"] = ["#047857", "#065F46", "#064E3B", "#047857", "#059669", "#D1FAE5", "#059669"],
        ["amber"] = ["#B45309", "#92400E", "#78350F", "#B45309", "#B45309", "#FEF3C7", "#D97706"],
        ["rose"] = ["#BE123C", "#9F1239", "#881337", "#BE123C", "#E11D48", "#FFE4E6", "#E11D48"],
        ["sky"] = ["#0369A1", "#075985", "#0C4A6E", "#0369A1", "#0284C7", "#E0F2FE", "#0284C7"]
    };

    private static readonly string[] AccentKeys =
    [
        "Interactive.Primary", "Interactive.Primary.Hover", "Interactive.Primary.Pressed",
        "Text.Brand", "Stroke.Brand", "Background.Card.Selected", "Background.Brand"
    ];

    /// <summary>
    /// Matching is case-sensitive after trimming. Null or unknown ids give Dark.
    /// </summary>
    public static FtThemeKind Parse(string? id)
        => id?.Trim() switch
        {
            "Light" => FtThemeKind.Light,
            "Retro" => FtThemeKind.Retro,
            "HighContrast" => FtThemeKind.HighContrast,
            "Minimal" => FtThemeKind.Minimal,
            "Pixel" => FtThemeKind.Pixel,
            "Showcase" => FtThemeKind.Showcase,
            "Workshop" => FtThemeKind.Workshop,
            _ => FtThemeKind.Dark
        };

    /// <summary>Id темы — имя палитры.</summary>
    public static string ToId(FtThemeKind theme) => MapThemeName(theme);

    /// <summary>
    /// These names must match the palette names; lowercased, they form the ft-theme-* window
    /// classes.
    /// </summary>
    private static string MapThemeName(FtThemeKind theme)
        => theme switch
        {
            FtThemeKind.Dark => "Dark",
            FtThemeKind.Light => "Light",
            FtThemeKind.Retro => "Retro",
            FtThemeKind.HighContrast => "HighContrast",
            FtThemeKind.Minimal => "Minimal",
            FtThemeKind.Pixel => "Pixel",
            FtThemeKind.Showcase => "Showcase",
            FtThemeKind.Workshop => "Workshop",
            _ => "Dark",
        };

    private static bool IsLight(FtThemeKind theme)
        => theme is FtThemeKind.Light or FtThemeKind.Minimal or FtThemeKind.Workshop;
}
