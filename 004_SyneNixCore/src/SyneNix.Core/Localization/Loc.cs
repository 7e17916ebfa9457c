/*
 * Translates interface strings: Russian text is the lookup key and is shown unchanged when no
 * translation exists, while English comes from an embedded JSON resource. Resolve maps a saved or
 * system choice to one of two culture codes, Use installs that culture and its string table, and T
 * and F read the shared static table, so translations appear only after Use. Relocalize and
 * Retranslate translate text that was already produced, using a cached English resource.
 * ReadSavedChoice reads the choice from a settings file and falls back to system.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SyneNix.Core.Localization;

/// <summary>
/// Статический переводчик интерфейса. Русский — исходный язык строк,
/// английский берётся из встроенного JSON-ресурса.
/// </summary>
public static class Loc
{
    public const string System = "system";
    public const string Russian = "ru-RU";
    public const string English = "en-US";

    public static readonly IReadOnlyList<string> Choices =
        ["system", "ru-RU", "en-US"];

    /// <summary>
    /// Active table read by T and replaced whole by Use; an empty table makes every text come back
    /// as is, which is how Russian is shown.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();
    /// <summary>
    /// Loaded once on first access and kept whatever the active culture is, so Relocalize and
    /// Retranslate can match English text even after switching to Russian.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> EnglishStrings =
        new(() => LoadBuiltIn(English));

    public static string Culture { get; private set; } = Russian;

    /// <summary>Активна ли английская культура интерфейса.</summary>
    public static bool IsEnglish => Culture == English;

    /// <summary>
    /// A blank or "system" choice goes by the given or current UI culture: Russian only for "ru",
    /// anything else English. Otherwise any value starting with "en" in any case is English, and
    /// every other value, such as "de-DE", becomes Russian.
    /// </summary>
    public static string Resolve(string? choice, CultureInfo? system = null)
    {
        if (string.IsNullOrWhiteSpace(choice) ||
            string.Equals(choice, System, StringComparison.OrdinalIgnoreCase))
        {
            var ui = system ?? CultureInfo.CurrentUICulture;
            return ui.TwoLetterISOLanguageName == "ru" ? Russian : English;
        }

        return choice.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? English
            : Russian;
    }

    public static void Use(string culture)
    {
        // Anything other than exactly "en-US" is treated as Russian; the English table is read
        // from the resource again on each call, not from the cached copy.
        Culture = culture == English ? English : Russian;
        _strings = Culture == English
            ? LoadBuiltIn(English)
            : new Dictionary<string, string>();
    }

    /// <summary>Устанавливает культуру вместе с явно переданной таблицей строк.</summary>
    public static void Use(string culture, IReadOnlyDictionary<string, string> strings)
    {
        // Stores both values as given, so IsEnglish is true only for an exact "en-US".
        Culture = culture;
        _strings = strings;
    }

    /// <summary>
    /// A missing key or an empty translation returns the input, so untranslated text stays Russian.
    /// </summary>
    public static string T(string text) =>
        text is not null && _strings.TryGetValue(text, out var value) && !string.IsNullOrEmpty(value)
            ? value
            : text;

    public static string F(string format, params object?[] args)
    {
        var template = T(format);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException)
        {
            // Переведённый шаблон не форматируется — используется исходный.
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
    }

    /// <summary>
    /// Находит в уже отформатированном тексте аргумент {0} по исходному или английскому
    /// шаблону и форматирует шаблон заново для активного языка.
    /// </summary>
    public static string Relocalize(string text, string template, bool translateArgument = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // The source template is tried first, then its English translation, so text formatted in
        // either language can be matched.
        var candidates = EnglishStrings.Value.TryGetValue(template, out var englishTemplate)
            ? new[] { template, englishTemplate }
            : new[] { template };

        foreach (var candidate in candidates)
        {
            var index = candidate.IndexOf("{0}", StringComparison.Ordinal);
            if (index < 0)
            {
                continue;
            }

            var prefix = candidate[..index];
            var suffix = candidate[(index + 3)..];
            // Only the first "{0}" is used. For template "Файл {0} удалён" and text "Файл a.txt
            // удалён", prefix and suffix match and the argument is "a.txt"; the length test
            // requires at least one argument character.
            if (text.Length <= prefix.Length + suffix.Length ||
                !text.StartsWith(prefix, StringComparison.Ordinal) ||
                !text.EndsWith(suffix, StringComparison.Ordinal))
            {
                continue;
            }

            var argument = text[prefix.Length..^suffix.Length];
            return F(template, translateArgument ? Retranslate(argument) : argument);
        }

        // Text that matches no candidate is returned unchanged.
        return text;
    }

    /// <summary>
    /// Русский ключ/текст → активный интерфейсный язык. Без точного ключа ищет
    /// ключ по английским значениям ресурса.
    /// Неизвестный текст возвращается без изменений.
    /// </summary>
    public static string Retranslate(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var en = EnglishStrings.Value;
        // An exact key wins; otherwise the first key whose English value equals the text is used,
        // so English "Settings" maps back to its Russian key before T translates it.
        var key = en.ContainsKey(text)
            ? text
            : en.FirstOrDefault(pair => pair.Value == text).Key ?? text;
        return T(key);
    }

    /// <summary>Встроенный ресурс конкретного языка. Нет ресурса или JSON → пустой словарь.</summary>
    public static IReadOnlyDictionary<string, string> LoadBuiltIn(string culture)
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream(
            "SyneNix.Core.Localization." + culture + ".json");
        if (stream is null)
        {
            return new Dictionary<string, string>();
        }

        try
        {
            // A JSON null literal deserializes to null and also gives an empty table.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ??
                   new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Сохранённый выбор языка из файла настроек или system. Битый JSON или ошибка
    /// чтения файла оставляют system.
    /// </summary>
    public static string ReadSavedChoice(string settingsFile)
    {
        try
        {
            // A root that is not an object makes EnumerateObject throw InvalidOperationException,
            // which the filter below catches.
            using var document = JsonDocument.Parse(global::System.IO.File.ReadAllText(settingsFile));
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // The name matches case-insensitively and only a string value counts; a non-string
                // or missing value ends in system.
                if (string.Equals(property.Name, "Language", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.String)
                {
                    return property.Value.GetString() ?? System;
                }
            }
        }
        catch (Exception ex) when (ex is global::System.IO.IOException
            or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
        }

        return System;
    }
}
