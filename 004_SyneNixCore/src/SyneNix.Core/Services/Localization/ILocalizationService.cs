/*
 * Lists launcher languages and reads translations by language code. TranslateAsync reads one key
 * at a time, and LoadDictionaryAsync reads a whole key-to-text dictionary.
 */
using SyneNix.Core.Models.Localization;

namespace SyneNix.Core.Services.Localization;

public interface ILocalizationService
{
    Task<IReadOnlyList<LauncherLanguage>> GetLanguagesAsync(CancellationToken cancellationToken);

    Task<string> TranslateAsync(string languageCode, string key, CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<string, string>> LoadDictionaryAsync(string languageCode, CancellationToken cancellationToken);
}
