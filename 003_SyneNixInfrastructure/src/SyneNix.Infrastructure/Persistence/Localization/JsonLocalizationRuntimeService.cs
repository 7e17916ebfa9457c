/*
 * Builds and holds the current localization snapshot: UseCultureAsync normalizes a culture name,
 * expands it into a fallback chain and merges the dictionaries from ILocalizationService so that
 * more specific cultures win. ApplyPackAsync validates a pack, writes it and its strings as JSON
 * files under the app root, then reuses UseCultureAsync and relabels the result. Every read and
 * write of the snapshot goes through one lock, and Translate looks keys up in whatever snapshot is
 * current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyneNix.Core.Common;
using SyneNix.Core.Models.Localization;
using SyneNix.Core.Services.Localization;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Localization;

public sealed class JsonLocalizationRuntimeService : ILocalizationRuntimeService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; indented output keeps
    /// the written pack files readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly ILocalizationService _localizationService;
    private readonly ILocalizationPackValidator _packValidator;
    private readonly AppPaths _paths;
    private readonly object _sync = new();
    /// <summary>
    /// Placeholder state before any culture is applied: the strings are empty, so Translate echoes
    /// keys back until UseCultureAsync or ApplyPackAsync replaces it.
    /// </summary>
    private LocalizationRuntimeSnapshot _current = new(
        "ru-RU",
        ["ru-RU", "default"],
        new Dictionary<string, string>(),
        "not-loaded",
        DateTimeOffset.UnixEpoch);

    public JsonLocalizationRuntimeService(
        ILocalizationService localizationService,
        ILocalizationPackValidator packValidator,
        AppPaths paths)
    {
        _localizationService = localizationService;
        _packValidator = packValidator;
        _paths = paths;
    }

    private string LocalizationDirectory => Path.Combine(_paths.Root, "localization");
    private string PackDirectory => Path.Combine(LocalizationDirectory, "packs");

    public LocalizationRuntimeSnapshot Current
    {
        get
        {
            // The lock only guards swapping the reference; callers get the snapshot object itself
            // and keep using it even if a newer one is set.
            lock (_sync)
            {
                return _current;
            }
        }
    }

    public async Task<Result<LocalizationRuntimeSnapshot>> UseCultureAsync(string culture, CancellationToken cancellationToken)
    {
        if (!TryNormalizeCulture(culture, out var normalizedCulture))
        {
            return Result<LocalizationRuntimeSnapshot>.Fail("LOCALIZATION_CULTURE_INVALID", "Localization culture is invalid.");
        }

        // For "de-DE" the chain is [de-DE, de, ru-RU, default].
        var fallbackChain = BuildFallbackChain(normalizedCulture);
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // Walks the chain from last to first so later writes overwrite earlier ones. For "de-DE"
        // the order is default, ru-RU, de, de-DE, so a key present in both "de" and "de-DE" ends
        // up with the "de-DE" text.
        foreach (var fallbackCulture in fallbackChain.Reverse())
        {
            var dictionary = await LoadDictionarySafeAsync(fallbackCulture, cancellationToken).ConfigureAwait(false);
            foreach (var pair in dictionary)
            {
                merged[pair.Key] = pair.Value;
            }
        }

        var snapshot = new LocalizationRuntimeSnapshot(
            normalizedCulture,
            fallbackChain,
            merged,
            "local-cache",
            DateTimeOffset.UtcNow);
        SetCurrent(snapshot);
        return Result<LocalizationRuntimeSnapshot>.Ok(snapshot);
    }

    public async Task<Result<LocalizationRuntimeSnapshot>> ApplyPackAsync(LocalizationPack pack, CancellationToken cancellationToken)
    {
        var validation = await _packValidator.ValidateAsync(pack, cancellationToken).ConfigureAwait(false);
        if (!validation.Success)
        {
            return Result<LocalizationRuntimeSnapshot>.Fail(validation.ErrorCode, validation.ErrorMessage);
        }

        // Creating PackDirectory also creates LocalizationDirectory as its parent, so the second
        // call changes nothing.
        Directory.CreateDirectory(PackDirectory);
        Directory.CreateDirectory(LocalizationDirectory);
        // Keeps a full copy of the pack named by culture and sanitized version, e.g.
        // "de-DE-1.2_3.json" for version "1.2/3".
        await WriteJsonAtomicAsync(Path.Combine(PackDirectory, $"{pack.Culture}-{Sanitize(pack.Version)}.json"), pack, cancellationToken).ConfigureAwait(false);
        // Overwrites the per-culture file with only the string table, replacing any earlier pack
        // for that culture.
        await WriteJsonAtomicAsync(Path.Combine(LocalizationDirectory, $"{pack.Culture}.json"), pack.Strings, cancellationToken).ConfigureAwait(false);

        var use = await UseCultureAsync(pack.Culture, cancellationToken).ConfigureAwait(false);
        if (!use.Success || use.Value is null)
        {
            return use;
        }

        // UseCultureAsync has already published a "local-cache" snapshot, so readers may briefly
        // see that label before this copy replaces it.
        var snapshot = use.Value with { Source = "signed-pack" };
        SetCurrent(snapshot);
        return Result<LocalizationRuntimeSnapshot>.Ok(snapshot);
    }

    public string Translate(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        // A missing key returns the key itself, so untranslated text shows its key rather than an
        // empty string.
        return Current.Strings.TryGetValue(key, out var value) ? value : key;
    }

    private async Task<IReadOnlyDictionary<string, string>> LoadDictionarySafeAsync(string culture, CancellationToken cancellationToken)
    {
        // The "default" chain entry has no dictionary of its own and is served with the ru-RU
        // dictionary.
        if (string.Equals(culture, "default", StringComparison.Ordinal))
        {
            return await _localizationService.LoadDictionaryAsync("ru-RU", cancellationToken).ConfigureAwait(false);
        }

        return await _localizationService.LoadDictionaryAsync(culture, cancellationToken).ConfigureAwait(false);
    }

    private static IReadOnlyList<string> BuildFallbackChain(string culture)
    {
        var chain = new List<string> { culture };
        var info = CultureInfo.GetCultureInfo(culture);
        // Only specific cultures get their parent added; a neutral culture such as "de" yields
        // [de, ru-RU, default].
        if (!info.IsNeutralCulture && !string.IsNullOrWhiteSpace(info.Parent.Name))
        {
            chain.Add(info.Parent.Name);
        }

        // Stops ru-RU from appearing twice: "ru-RU" yields [ru-RU, ru, default].
        if (!chain.Contains("ru-RU", StringComparer.OrdinalIgnoreCase))
        {
            chain.Add("ru-RU");
        }

        chain.Add("default");
        return chain;
    }

    private static bool TryNormalizeCulture(string culture, out string normalizedCulture)
    {
        normalizedCulture = string.Empty;
        if (string.IsNullOrWhiteSpace(culture))
        {
            return false;
        }

        try
        {
            // Trims the input and takes the canonical name, so " en-us " becomes "en-US"; unknown
            // names throw CultureNotFoundException and are reported as invalid.
            normalizedCulture = CultureInfo.GetCultureInfo(culture.Trim()).Name;
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }

    private static async Task WriteJsonAtomicAsync<T>(string filePath, T value, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A unique temporary name next to the target lets the final move replace the file in one
        // step, so readers never see a half-written file.
        var tempPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using var stream = File.Create(tempPath);
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken).ConfigureAwait(false);
            // Closes the stream before the move, since the file cannot be moved while it is still
            // open; the later automatic dispose is then a no-op.
            await stream.DisposeAsync().ConfigureAwait(false);
            File.Move(tempPath, filePath, true);
        }
        finally
        {
            // After a successful move the temp file no longer exists; this only removes leftovers
            // when serialization or the move failed.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private void SetCurrent(LocalizationRuntimeSnapshot snapshot)
    {
        lock (_sync)
        {
            _current = snapshot;
        }
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Replaces invalid file-name characters and path separators with '_', then trims; a result
        // that is blank becomes "_".
        var sanitized = new string(value.Select(c => invalid.Contains(c) || c is '/' or '\\' or ':' ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "_" : sanitized;
    }
}
