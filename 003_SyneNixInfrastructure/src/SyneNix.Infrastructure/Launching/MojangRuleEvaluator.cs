using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SyneNix.Infrastructure.Launching;

/// <summary>
/// Вычисляет rules Mojang-метаданных (version.json): разрешён ли элемент аргументов JVM/игры или
/// правило библиотеки на данной платформе, с данными лаунчера и выбранными параметрами запуска.
/// </summary>
public static class MojangRuleEvaluator
{
    /// <summary>
    /// Features the launcher declares when no server is to be joined.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, bool> LauncherFeatures = FeaturesFor(false);

    /// <summary>
    /// The launcher's feature set. is_quick_play_multiplayer is enabled only when joining a server.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> FeaturesFor(bool joinServer)
        => new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            ["is_demo_user"] = false,
            ["has_custom_resolution"] = true,
            ["has_quick_plays_support"] = false,
            ["is_quick_play_singleplayer"] = false,
            ["is_quick_play_multiplayer"] = joinServer,
            ["is_quick_play_realms"] = false,
        };

    /// <summary>
    /// Evaluates against the running machine: its OS name, its OS architecture and the
    /// Environment.OSVersion string. The overload below takes these values explicitly.
    /// </summary>
    public static bool IsAllowed(JsonElement item, IReadOnlyDictionary<string, bool> features)
        => IsAllowed(item, features, CurrentOsName(), RuntimeInformation.OSArchitecture, Environment.OSVersion.VersionString);

    public static bool IsAllowed(
        JsonElement item,
        IReadOnlyDictionary<string, bool> features,
        string osName,
        Architecture osArchitecture,
        string osVersion)
    {
        // Anything that is not an object, or has no "rules" array, is always allowed. This covers
        // plain string arguments.
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("rules", out var rules) ||
            rules.ValueKind != JsonValueKind.Array)
        {
            return true;
        }

        // With a rules array, the element starts denied. An empty array, or one where no rule
        // matches, returns false. Example: [allow, disallow os=osx] gives false on osx and true on
        // windows.
        var allowed = false;
        foreach (var rule in rules.EnumerateArray())
        {
            if (!Matches(rule, features, osName, osArchitecture, osVersion))
            {
                continue;
            }

            // Последнее совпавшее правило побеждает.
            allowed = rule.TryGetProperty("action", out var action)
                && string.Equals(action.GetString(), "allow", StringComparison.Ordinal);
        }

        return allowed;
    }

    /// <summary>Имя ОС в алфавите правил metadata: windows | osx | linux.</summary>
    public static string CurrentOsName()
        => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    private static bool Matches(
        JsonElement rule,
        IReadOnlyDictionary<string, bool> features,
        string osName,
        Architecture osArchitecture,
        string osVersion)
    {
        if (rule.TryGetProperty("os", out var os) && os.ValueKind == JsonValueKind.Object)
        {
            // The name comparison ignores case. An "os" object without "name" matches every OS.
            if (os.TryGetProperty("name", out var name) &&
                !string.Equals(name.GetString(), osName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // An arch spelling not listed in ArchMatches never matches, so that rule is skipped.
            if (os.TryGetProperty("arch", out var arch) && !ArchMatches(arch.GetString(), osArchitecture))
            {
                return false;
            }

            // Регулярка с таймаутом: шаблон версии из metadata не должен вешать вычисление правил.
            if (os.TryGetProperty("version", out var version) &&
                version.ValueKind == JsonValueKind.String &&
                !Regex.IsMatch(osVersion, version.GetString()!, RegexOptions.None, TimeSpan.FromMilliseconds(100)))
            {
                return false;
            }
        }

        if (rule.TryGetProperty("features", out var ruleFeatures) && ruleFeatures.ValueKind == JsonValueKind.Object)
        {
            foreach (var required in ruleFeatures.EnumerateObject())
            {
                // Any value other than JSON true (false, null, a string) requires the feature to
                // be off.
                var wanted = required.Value.ValueKind == JsonValueKind.True;
                // A feature missing from the dictionary counts as false.
                var actual = features.TryGetValue(required.Name, out var value) && value;
                if (wanted != actual)
                {
                    return false;
                }
            }
        }

        // A rule with neither "os" nor "features" matches on every platform.
        return true;
    }

    // Правила metadata записывают одну и ту же архитектуру разными именами.
    private static bool ArchMatches(string? ruleArch, Architecture osArchitecture)
        => ruleArch switch
        {
            "x86" => osArchitecture == Architecture.X86,
            "x64" or "x86_64" or "amd64" => osArchitecture == Architecture.X64,
            "arm64" or "aarch64" => osArchitecture == Architecture.Arm64,
            _ => false,
        };
}
