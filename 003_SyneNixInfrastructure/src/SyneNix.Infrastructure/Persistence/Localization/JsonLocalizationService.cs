/*
 * Keeps per-language string dictionaries as JSON files in a localization folder under the app root
 * and answers lookups from them. Every public call first runs a seeding step that writes built-in
 * ru-RU, en-US and uk-UA dictionaries. Seeding adds only missing keys, so values already in the
 * files survive. Lookups read the file through JsonFileStore on every call, with no cache in this
 * class. A lookup falls back from the requested language to ru-RU and then to the key itself. A
 * semaphore and a flag make seeding finish once per instance, even when first calls run
 * concurrently.
 */
using SyneNix.Core.Models.Localization;
using SyneNix.Core.Services.Localization;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Localization;

public sealed class JsonLocalizationService(AppPaths paths) : ILocalizationService
{
    /// <summary>
    /// Async-compatible gate with a single slot, since a lock statement cannot be held across the
    /// awaits inside seeding.
    /// </summary>
    private readonly SemaphoreSlim _ensureGate = new(1, 1);

    /// <summary>
    /// Set only after all three seed files were handled, so a seeding run that throws leaves it
    /// false and the next call retries.
    /// </summary>
    private bool _ensured;

    private AppPaths Paths { get; } = paths;

    /// <summary>
    /// Root/localization, holding one &lt;code&gt;.json file per language, for example en-US.json.
    /// </summary>
    private string LocalizationDirectory => Path.Combine(Paths.Root, "localization");

    public async Task<IReadOnlyList<LauncherLanguage>> GetLanguagesAsync(CancellationToken cancellationToken)
    {
        await EnsureDefaultDictionariesAsync(cancellationToken);
        // The list is fixed and not read from disk; seeding runs only so the files exist before
        // callers load them. Only ru-RU passes true as the third argument, and ru-RU is the same
        // code TranslateAsync falls back to.
        return [
            new LauncherLanguage("ru-RU", "Русский", true),
            new LauncherLanguage("en-US", "English", false),
            new LauncherLanguage("uk-UA", "Українська", false)
        ];
    }

    /// <summary>
    /// Resolution order is the requested language, then ru-RU, then the key itself. For example,
    /// nav.play in en-US gives Play, and a key found in no file, such as x.y, comes back as x.y.
    /// Values with placeholders like {0} are returned unformatted for the caller to fill.
    /// </summary>
    public async Task<string> TranslateAsync(string languageCode, string key, CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, string> dictionary = await LoadDictionaryAsync(languageCode, cancellationToken);
        if (dictionary.TryGetValue(key, out string? value))
            return value;

        IReadOnlyDictionary<string, string> fallback = await LoadDictionaryAsync("ru-RU", cancellationToken);
        return fallback.TryGetValue(key, out string? fallbackValue) ? fallbackValue : key;
    }

    public async Task<IReadOnlyDictionary<string, string>> LoadDictionaryAsync(
        string languageCode,
        CancellationToken cancellationToken)
    {
        await EnsureDefaultDictionariesAsync(cancellationToken);
        string filePath = Path.Combine(LocalizationDirectory, languageCode + ".json");
        // A null read becomes an empty dictionary, so TranslateAsync then falls through to ru-RU.
        return (await JsonFileStore.ReadAsync<Dictionary<string, string>>(filePath, cancellationToken)) ?? [];
    }

    private async Task EnsureDefaultDictionariesAsync(CancellationToken cancellationToken)
    {
        // Fast path that skips the gate once seeding has finished.
        if (_ensured)
            return;

        // If cancellation fires while waiting, WaitAsync throws before the try, so Release is not
        // called for a slot that was never taken.
        await _ensureGate.WaitAsync(cancellationToken);
        try
        {
            // Rechecked inside the gate, so a caller that waited while another seeded returns
            // without writing again.
            if (_ensured)
                return;

            await WriteDefaultDictionariesAsync(cancellationToken);
            _ensured = true;
        }
        finally
        {
            _ensureGate.Release();
        }
    }

    private async Task WriteDefaultDictionariesAsync(CancellationToken cancellationToken)
    {
        // The folder must exist before any seed file is written; the call does nothing if it
        // already exists.
        Directory.CreateDirectory(LocalizationDirectory);

        await EnsureAsync("ru-RU", new Dictionary<string, string>
        {
            ["nav.play"] = "Играть",
            ["nav.servers"] = "Серверы",
            ["nav.instances"] = "Сборки и версии",
            ["nav.mods"] = "Моды и модпаки",
            ["nav.localServer"] = "Локальный сервер",
            ["nav.friends"] = "Друзья",
            ["nav.downloads"] = "Загрузки",
            ["nav.settings"] = "Настройки",
            ["action.refresh"] = "Обновить",
            ["page.auth.title"] = "Вход в CalbeTia",
            ["page.auth.providers"] = "Доступные провайдеры",
            ["page.auth.statusWithProviders"] = "{0}. Провайдеров авторизации: {1}.",
            ["page.auth.prompt"] = "Войдите в аккаунт CalbeTia. Нет аккаунта — создайте его на сайте.",
            ["auth.registerOnWebsite"] = "Регистрация выполняется на сайте CalbeTia",
            ["settings.advanced"] = "Продвинутые настройки",
            ["settings.drasl"] = "Аргументы Drasl/authlib-injector",
            ["status.ready"] = "Готово к запуску"
        }, cancellationToken);

        await EnsureAsync("en-US", new Dictionary<string, string>
        {
            ["nav.play"] = "Play",
            ["nav.servers"] = "Servers",
            ["nav.instances"] = "Instances and versions",
            ["nav.mods"] = "Mods and modpacks",
            ["nav.localServer"] = "Local server",
            ["nav.friends"] = "Friends",
            ["nav.downloads"] = "Downloads",
            ["nav.settings"] = "Settings",
            ["action.refresh"] = "Refresh",
            ["page.auth.title"] = "Sign in to CalbeTia",
            ["page.auth.providers"] = "Available providers",
            ["page.auth.statusWithProviders"] = "{0}. Auth providers: {1}.",
            ["page.auth.prompt"] = "Sign in to your CalbeTia account. No account yet? Create one on the website.",
            ["auth.registerOnWebsite"] = "Registration is handled on the CalbeTia website",
            ["settings.advanced"] = "Advanced settings",
            ["settings.drasl"] = "Drasl/authlib-injector arguments",
            ["status.ready"] = "Ready to launch"
        }, cancellationToken);

        await EnsureAsync("uk-UA", new Dictionary<string, string>
        {
            ["nav.play"] = "Грати",
            ["nav.servers"] = "Сервери",
            ["nav.instances"] = "Збірки та версії",
            ["nav.mods"] = "Моди та модпаки",
            ["nav.localServer"] = "Локальний сервер",
            ["nav.friends"] = "Друзі",
            ["nav.downloads"] = "Завантаження",
            ["nav.settings"] = "Налаштування",
            ["action.refresh"] = "Оновити",
            ["page.auth.title"] = "Вхід у CalbeTia",
            ["page.auth.providers"] = "Доступні провайдери",
            ["page.auth.statusWithProviders"] = "{0}. Провайдерів авторизації: {1}.",
            ["page.auth.prompt"] = "Увійдіть в акаунт CalbeTia. Немає акаунта — створіть його на сайті.",
            ["auth.registerOnWebsite"] = "Реєстрація виконується на сайті CalbeTia",
            ["settings.advanced"] = "Розширені налаштування",
            ["settings.drasl"] = "Аргументи Drasl/authlib-injector",
            ["status.ready"] = "Готово до запуску"
        }, cancellationToken);
    }

    private async Task EnsureAsync(
        string languageCode,
        Dictionary<string, string> dictionary,
        CancellationToken cancellationToken)
    {
        // Read, merge and write for this path all run inside the callback given to LockedAsync.
        string filePath = Path.Combine(LocalizationDirectory, languageCode + ".json");
        await JsonFileStore.LockedAsync(filePath, async () =>
        {
            Dictionary<string, string>? existing;
            try
            {
                existing = await JsonFileStore.ReadAsync<Dictionary<string, string>>(filePath, cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                existing = null;
            }

            if (existing is null)
            {
                await JsonFileStore.WriteAsync(filePath, dictionary, cancellationToken);
                return;
            }

            bool changed = false;
            // TryAdd inserts only absent keys, so existing values are kept, and changed becomes
            // true if any key was added. For example, a file holding only nav.play gets the other
            // 16 seed keys, while its own nav.play value stays.
            foreach (KeyValuePair<string, string> seed in dictionary)
                changed |= existing.TryAdd(seed.Key, seed.Value);

            // Rewrites only when something was added, leaving a complete file untouched.
            if (changed)
                await JsonFileStore.WriteAsync(filePath, existing, cancellationToken);
        }, cancellationToken);
    }
}
