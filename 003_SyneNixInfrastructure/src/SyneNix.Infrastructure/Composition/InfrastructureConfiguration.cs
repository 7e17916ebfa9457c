/*
 * Builds the infrastructure option objects from configuration sections under "CalbeTia:". Each
 * reader starts from a freshly constructed default instance. If configuration is null or the
 * section is absent, it returns that instance unchanged. Otherwise it rebuilds the object key by
 * key through small parsing helpers, and any key that is missing or fails to parse keeps its
 * default. Update verification is the exception: it has no section check and always derives
 * trusted keys from PinnedUpdateKeys, minus the ids configured as disabled.
 */
using System.Globalization;
using SyneNix.Infrastructure.Persistence.Localization;
using SyneNix.Infrastructure.Security.Updates;
using SyneNix.Infrastructure.Services.Resources;
using Microsoft.Extensions.Configuration;

namespace SyneNix.Infrastructure.Composition;

/// <summary>
/// Centralizes IConfiguration parsing and range validation for infrastructure options.
/// </summary>
internal static class InfrastructureConfiguration
{
    public static LauncherHttpClientOptions ReadHttpOptions(IConfiguration? configuration)
    {
        var defaults = new LauncherHttpClientOptions();
        // The null-conditional makes a null configuration produce a null section, which the next
        // check treats the same as a missing one.
        var section = configuration?.GetSection("CalbeTia:Http");
        if (section is null || !section.Exists())
        {
            return defaults;
        }

        // Each property falls back on its own. A bad TimeoutSeconds does not discard a valid
        // UserAgent.
        return new LauncherHttpClientOptions
        {
            UserAgent = ReadString(section, "UserAgent", defaults.UserAgent),
            Timeout = ReadSeconds(section, "TimeoutSeconds", defaults.Timeout),
            MaxRetryAttempts = ReadInt(section, "MaxRetryAttempts", defaults.MaxRetryAttempts),
            InitialRetryDelay = ReadMilliseconds(section, "InitialRetryDelayMilliseconds", defaults.InitialRetryDelay),
            MaxRetryDelay = ReadMilliseconds(section, "MaxRetryDelayMilliseconds", defaults.MaxRetryDelay),
            RetryJitterRatio = ReadDouble(section, "RetryJitterRatio", defaults.RetryJitterRatio)
        };
    }

    public static ResourceStartupOptions ReadResourceStartupOptions(IConfiguration? configuration)
    {
        var defaults = new ResourceStartupOptions();
        var section = configuration?.GetSection("CalbeTia:Resources:Startup");
        if (section is null || !section.Exists())
        {
            return defaults;
        }

        return new ResourceStartupOptions
        {
            LauncherVersion = ReadString(section, "LauncherVersion", defaults.LauncherVersion),
            EnableRemoteRefresh = ReadBool(section, "EnableRemoteRefresh", defaults.EnableRemoteRefresh),
            StopTimeout = ReadSeconds(section, "StopTimeoutSeconds", defaults.StopTimeout)
        };
    }

    public static ResourcePackVerificationOptions ReadResourceVerificationOptions(IConfiguration? configuration)
    {
        var defaults = new ResourcePackVerificationOptions();
        var section = configuration?.GetSection("CalbeTia:Resources:Verification");
        if (section is null || !section.Exists())
        {
            return defaults;
        }

        return new ResourcePackVerificationOptions
        {
            CurrentLauncherVersion = ReadVersion(section, "CurrentLauncherVersion", defaults.CurrentLauncherVersion),
            RequireManifestSignature = ReadBool(section, "RequireManifestSignature", defaults.RequireManifestSignature),
            PublicKeysPemByKeyId = ReadStringMap(section.GetSection("PublicKeysPemByKeyId"))
        };
    }


    public static LauncherUpdateVerificationOptions ReadUpdateVerificationOptions(IConfiguration? configuration)
    {
        // The ids are read as array children of DisabledKeyIds. Children whose value is null are
        // dropped by OfType<string>, and a null configuration gives an empty list.
        var disabled = configuration?.GetSection("CalbeTia:Updates:DisabledKeyIds")
            .GetChildren()
            .Select(child => child.Value)
            .OfType<string>()
            .ToArray() ?? Array.Empty<string>();

        return new LauncherUpdateVerificationOptions
        {
            TrustedPublicKeysPemByKeyId = PinnedUpdateKeys.Without(disabled)
        };
    }

    public static LocalizationPackValidationOptions ReadLocalizationValidationOptions(IConfiguration? configuration)
    {
        var defaults = new LocalizationPackValidationOptions();
        var section = configuration?.GetSection("CalbeTia:Resources:Localization");
        if (section is null || !section.Exists())
        {
            return defaults;
        }

        return new LocalizationPackValidationOptions
        {
            RequireSignature = ReadBool(section, "RequireSignature", defaults.RequireSignature),
            MaxStrings = ReadInt(section, "MaxStrings", defaults.MaxStrings),
            MaxKeyLength = ReadInt(section, "MaxKeyLength", defaults.MaxKeyLength),
            MaxValueLength = ReadInt(section, "MaxValueLength", defaults.MaxValueLength),
            MaxFallbackCultures = ReadInt(section, "MaxFallbackCultures", defaults.MaxFallbackCultures)
        };
    }

    /// <summary>
    /// A missing or whitespace-only value falls back, and anything else is trimmed. For example, "
    /// X  " becomes "X".
    /// </summary>
    private static string ReadString(IConfiguration section, string key, string fallback)
    {
        var value = section[key];
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static bool ReadBool(IConfiguration section, string key, bool fallback)
        => bool.TryParse(section[key], out var value) ? value : fallback;

    private static int ReadInt(IConfiguration section, string key, int fallback)
        => int.TryParse(section[key], out var value) ? value : fallback;

    /// <summary>
    /// Invariant culture means "0.25" parses the same on every machine. NumberStyles.Float also
    /// accepts exponents such as "1e-1".
    /// </summary>
    private static double ReadDouble(IConfiguration section, string key, double fallback)
        => double.TryParse(section[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Only strictly positive values are accepted. "30" becomes 30 seconds, while "0" or "-1" keeps
    /// the fallback.
    /// </summary>
    private static TimeSpan ReadSeconds(IConfiguration section, string key, TimeSpan fallback)
        => double.TryParse(section[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0
            ? TimeSpan.FromSeconds(value)
            : fallback;

    /// <summary>
    /// Unlike ReadSeconds, zero is allowed. "0" yields TimeSpan.Zero, and "-5" keeps the fallback.
    /// </summary>
    private static TimeSpan ReadMilliseconds(IConfiguration section, string key, TimeSpan fallback)
        => double.TryParse(section[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= 0
            ? TimeSpan.FromMilliseconds(value)
            : fallback;


    /// <summary>
    /// Version.TryParse needs at least major.minor, so "2" keeps the fallback while "2.0" parses.
    /// </summary>
    private static Version ReadVersion(IConfiguration section, string key, Version fallback)
        => Version.TryParse(section[key], out var value) ? value : fallback;

    private static IReadOnlyDictionary<string, string> ReadStringMap(IConfigurationSection section)
    {
        // Ordinal comparison makes key ids case-sensitive, so "A" and "a" are separate entries.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!section.Exists())
        {
            return result;
        }

        foreach (var child in section.GetChildren())
        {
            // Entries with a blank key or value are skipped rather than stored as empty strings.
            if (string.IsNullOrWhiteSpace(child.Key) || string.IsNullOrWhiteSpace(child.Value))
            {
                continue;
            }

            // The literal two-character sequence backslash-n is turned into a real newline, so a
            // multi-line key can be written on one configuration line. If two keys become
            // identical after trimming, the later one overwrites the earlier.
            result[child.Key.Trim()] = child.Value.Replace("\\n", "\n", StringComparison.Ordinal).Trim();
        }
        return result;
    }
}
