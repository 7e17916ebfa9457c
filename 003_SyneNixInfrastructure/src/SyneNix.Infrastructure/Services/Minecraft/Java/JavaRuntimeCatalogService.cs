/*
 * Looks up downloadable Java runtimes from several providers and turns each provider's JSON into a
 * common JavaRuntimeArtifact list. SearchAsync picks a provider branch from the query. Each web
 * branch fetches one JSON document through GetJsonAsync, walks it with the case-insensitive
 * property helpers and skips any entry lacking an absolute download URL. The Custom branch makes
 * no request and wraps the URL given in the query. ResolveLatestAsync simply takes the first
 * result, so the order each branch produces decides which runtime is picked.
 */
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using SyneNix.Core;
using SyneNix.Core.Models.Java;
using SyneNix.Core.Services.Java;

namespace SyneNix.Infrastructure.Services.Minecraft.Java;

public sealed class JavaRuntimeCatalogService : IJavaRuntimeCatalogService
{
    /// <summary>
    /// Injected client shared by every request; this class never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Fetched again on every Mojang search, since nothing here caches the parsed manifest.
    /// </summary>
    private const string MojangRuntimeManifestUrl = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";

    public JavaRuntimeCatalogService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<JavaRuntimeArtifact>> SearchAsync(JavaRuntimeQuery query, CancellationToken cancellationToken)
    {
        // An unknown provider yields an empty list rather than throwing. HTTP and JSON errors from
        // the web branches propagate to the caller.
        return query.Provider switch
        {
            JavaRuntimeProvider.Mojang => await SearchMojangAsync(query, cancellationToken),
            JavaRuntimeProvider.AdoptiumTemurin => await SearchAdoptiumAsync(query, cancellationToken),
            JavaRuntimeProvider.AzulZulu => await SearchAzulAsync(query, cancellationToken),
            JavaRuntimeProvider.Custom => SearchCustom(query),
            _ => Array.Empty<JavaRuntimeArtifact>()
        };
    }

    /// <summary>
    /// Returns null when the search is empty; otherwise the first entry, which for Mojang is the
    /// preferred component's first matching build.
    /// </summary>
    public async Task<JavaRuntimeArtifact?> ResolveLatestAsync(JavaRuntimeQuery query, CancellationToken cancellationToken)
    {
        var results = await SearchAsync(query, cancellationToken);
        return results.FirstOrDefault();
    }

    private async Task<IReadOnlyList<JavaRuntimeArtifact>> SearchAdoptiumAsync(JavaRuntimeQuery query, CancellationToken cancellationToken)
    {
        var os = MapAdoptiumOs(query.OperatingSystem);
        var arch = MapAdoptiumArch(query.Architecture);
        // Any package type other than Jdk is requested as a JRE image.
        var imageType = query.PackageType == JavaRuntimePackageType.Jdk ? "jdk" : "jre";
        var url = $"https://api.adoptium.net/v3/assets/latest/{query.MajorVersion}/hotspot?architecture={Uri.EscapeDataString(arch)}&image_type={imageType}&os={Uri.EscapeDataString(os)}&vendor=eclipse&heap_size=normal&page_size=10";
        // The document is disposed when the method returns, so every value is copied out as a
        // string or number before that.
        using var json = await GetJsonAsync(url, cancellationToken);
        var artifacts = new List<JavaRuntimeArtifact>();
        if (json.RootElement.ValueKind != JsonValueKind.Array)
        {
            return artifacts;
        }

        foreach (var release in json.RootElement.EnumerateArray())
        {
            // Entries without both a binary object and a nested package object are silently
            // skipped.
            if (!TryGetObject(release, "binary", out var binary) || !TryGetObject(binary, "package", out var package))
            {
                continue;
            }

            var packageUrl = GetString(package, "link");
            if (string.IsNullOrWhiteSpace(packageUrl) || !Uri.TryCreate(packageUrl, UriKind.Absolute, out var uri))
            {
                continue;
            }

            // Falls back through release_name, then version.openjdk_version, then a generic label,
            // so version is never null.
            var version = GetString(release, "release_name")
                ?? (TryGetObject(release, "version", out var temurinVersion) ? GetString(temurinVersion, "openjdk_version") : null)
                ?? $"Java {query.MajorVersion}";
            var fileName = GetString(package, "name") ?? Path.GetFileName(uri.LocalPath);
            // The id concatenates query fields with the sanitized version, e.g. major 17, Jre,
            // "windows", "x64", version "Java 17" gives "temurin-17-jre-windows-x64-Java-17". The
            // first checksum slot stays null and the package checksum goes in the second.
            artifacts.Add(new JavaRuntimeArtifact(
                JavaRuntimeProvider.AdoptiumTemurin,
                $"temurin-{query.MajorVersion}-{query.PackageType.ToString().ToLowerInvariant()}-{query.OperatingSystem}-{query.Architecture}-{Sanitize(version)}",
                query.MajorVersion,
                version,
                query.PackageType,
                query.OperatingSystem,
                query.Architecture,
                uri,
                fileName,
                null,
                GetString(package, "checksum"),
                GetInt64(package, "size"),
                "GPL-2.0-with-Classpath-exception",
                "Eclipse Adoptium Temurin"));
        }

        return artifacts;
    }

    private async Task<IReadOnlyList<JavaRuntimeArtifact>> SearchAzulAsync(JavaRuntimeQuery query, CancellationToken cancellationToken)
    {
        var os = MapAzulOs(query.OperatingSystem);
        var arch = MapAzulArch(query.Architecture);
        // The OS test ignores case, so "Windows" also asks for zip; every other OS asks for
        // tar.gz.
        var archiveType = query.OperatingSystem.Equals("windows", StringComparison.OrdinalIgnoreCase) ? "zip" : "tar.gz";
        var packageType = query.PackageType == JavaRuntimePackageType.Jdk ? "jdk" : "jre";
        var url = "https://api.azul.com/metadata/v1/zulu/packages/"
            + $"?java_version={query.MajorVersion}&os={Uri.EscapeDataString(os)}&arch={Uri.EscapeDataString(arch)}&hw_bitness=64"
            + $"&package_type={packageType}&java_package_type={packageType}&archive_type={Uri.EscapeDataString(archiveType)}"
            + "&javafx_bundled=false&latest=true&release_status=ga&availability_types=CA&certifications=tck&page=1&page_size=10";
        using var json = await GetJsonAsync(url, cancellationToken);
        // Accepts either a bare array or an array under items or content, so either response shape
        // is handled.
        var entries = ExtractAzulArray(json.RootElement);
        var artifacts = new List<JavaRuntimeArtifact>();
        foreach (var package in entries)
        {
            // Tries three property spellings in turn and uses the first that is present as a
            // string or number.
            var download = GetString(package, "download_url") ?? GetString(package, "downloadUrl") ?? GetString(package, "url");
            if (string.IsNullOrWhiteSpace(download) || !Uri.TryCreate(download, UriKind.Absolute, out var uri))
            {
                continue;
            }

            // A non-string value such as an array reads as null here, so the next name in the
            // chain is tried.
            var version = GetString(package, "java_version") ?? GetString(package, "jdk_version") ?? GetString(package, "name") ?? $"Java {query.MajorVersion}";
            var fileName = GetString(package, "name") ?? GetString(package, "filename") ?? Path.GetFileName(uri.LocalPath);
            artifacts.Add(new JavaRuntimeArtifact(
                JavaRuntimeProvider.AzulZulu,
                $"zulu-{query.MajorVersion}-{query.PackageType.ToString().ToLowerInvariant()}-{query.OperatingSystem}-{query.Architecture}-{Sanitize(version)}",
                query.MajorVersion,
                version,
                query.PackageType,
                query.OperatingSystem,
                query.Architecture,
                uri,
                fileName,
                GetString(package, "sha1_hash"),
                GetString(package, "sha256_hash") ?? GetString(package, "sha256"),
                GetInt64(package, "size") ?? GetInt64(package, "download_size"),
                "GPL-2.0-with-Classpath-exception",
                "Azul Zulu Builds of OpenJDK"));
        }

        return artifacts;
    }

    private async Task<IReadOnlyList<JavaRuntimeArtifact>> SearchMojangAsync(JavaRuntimeQuery query, CancellationToken cancellationToken)
    {
        // A JDK query returns empty without any network call.
        if (query.PackageType == JavaRuntimePackageType.Jdk)
        {
            // Mojang's Minecraft Java Runtime only ships a JRE.
            return Array.Empty<JavaRuntimeArtifact>();
        }

        using var root = await GetJsonAsync(MojangRuntimeManifestUrl, cancellationToken);
        // Unrecognized operating systems map to a linux key, so the lookup still runs.
        var platform = MapMojangPlatform(query.OperatingSystem, query.Architecture);
        if (!TryGetObject(root.RootElement, platform, out var platformElement))
        {
            return Array.Empty<JavaRuntimeArtifact>();
        }

        var preferredComponent = MapMojangComponent(query.MajorVersion);
        // Keeps only java-runtime* and jre-legacy properties. OrderByDescending on a bool puts the
        // preferred component first, and because the sort is stable the rest keep manifest order.
        var components = platformElement.EnumerateObject()
            .Where(property => property.Name.StartsWith("java-runtime", StringComparison.Ordinal) || property.Name == "jre-legacy")
            .Select(property => (property.Name, property.Value))
            .OrderByDescending(component => component.Name == preferredComponent)
            .ToList();

        var artifacts = new List<JavaRuntimeArtifact>();
        foreach (var (component, value) in components)
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var buildElement in value.EnumerateArray())
            {
                if (!TryGetObject(buildElement, "manifest", out var manifest))
                {
                    continue;
                }

                var manifestUrl = GetString(manifest, "url");
                if (string.IsNullOrWhiteSpace(manifestUrl) || !Uri.TryCreate(manifestUrl, UriKind.Absolute, out var uri))
                {
                    continue;
                }

                // If version is missing or has no name or released value, the component name is
                // used. A name like "java-runtime-gamma" parses to major 0, so that build is
                // dropped unless the query asks for 0.
                var version = TryGetObject(buildElement, "version", out var runtimeVersion)
                    ? GetString(runtimeVersion, "name") ?? GetString(runtimeVersion, "released") ?? component
                    : component;
                var parsedMajor = ParseJavaMajor(version);
                if (parsedMajor != query.MajorVersion)
                {
                    continue;
                }

                // The URL here points to the runtime's file manifest, not an archive, so the file
                // name ends in .manifest.json and the size and sha1 describe that manifest.
                artifacts.Add(new JavaRuntimeArtifact(
                    JavaRuntimeProvider.Mojang,
                    $"mojang-{component}-{query.OperatingSystem}-{query.Architecture}-{Sanitize(version)}",
                    query.MajorVersion,
                    version,
                    JavaRuntimePackageType.Jre,
                    query.OperatingSystem,
                    query.Architecture,
                    uri,
                    component + "-" + platform + ".manifest.json",
                    GetString(manifest, "sha1"),
                    null,
                    GetInt64(manifest, "size"),
                    "Mojang/Microsoft Minecraft runtime distribution",
                    "Mojang Java Runtime"));
            }
        }

        return artifacts;
    }

    private static IReadOnlyList<JavaRuntimeArtifact> SearchCustom(JavaRuntimeQuery query)
    {
        // A blank or relative URL yields an empty list, so ResolveLatestAsync returns null.
        if (string.IsNullOrWhiteSpace(query.CustomArchiveUrl) || !Uri.TryCreate(query.CustomArchiveUrl, UriKind.Absolute, out var uri))
        {
            return Array.Empty<JavaRuntimeArtifact>();
        }

        return
        [
            new JavaRuntimeArtifact(
                JavaRuntimeProvider.Custom,
                $"custom-{query.MajorVersion}-{query.PackageType.ToString().ToLowerInvariant()}-{query.OperatingSystem}-{query.Architecture}-{Guid.NewGuid():N}",
                query.MajorVersion,
                $"Custom Java {query.MajorVersion}",
                query.PackageType,
                query.OperatingSystem,
                query.Architecture,
                uri,
                Path.GetFileName(uri.LocalPath),
                null,
                query.CustomChecksumSha256,
                null,
                "User supplied archive",
                "Custom OpenJDK archive")
        ];
    }

    /// <summary>
    /// The caller owns the returned JsonDocument and must dispose it. All callers use a using
    /// declaration.
    /// </summary>
    private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd(LauncherVersion.UserAgent + " (+https://launcher.example)");
        // ResponseHeadersRead lets parsing stream the body instead of buffering it first.
        // EnsureSuccessStatusCode throws on any non-2xx status before parsing starts.
        var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
    }

    private static IEnumerable<JsonElement> ExtractAzulArray(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
        {
            // ToList copies the elements so the caller receives a finished list rather than a live
            // enumerator.
            return root.EnumerateArray().ToList();
        }

        if (TryGetProperty(root, "items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            return items.EnumerateArray().ToList();
        }

        if (TryGetProperty(root, "content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            return content.EnumerateArray().ToList();
        }

        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Inputs are lowercased, and unknown values pass through lowercased, e.g. "FreeBSD" becomes
    /// "freebsd".
    /// </summary>
    private static string MapAdoptiumOs(string os) => os.ToLowerInvariant() switch
    {
        "windows" => "windows",
        "linux" => "linux",
        "macos" or "osx" => "mac",
        _ => os.ToLowerInvariant()
    };

    private static string MapAdoptiumArch(string arch) => arch.ToLowerInvariant() switch
    {
        "x64" or "amd64" => "x64",
        "arm64" or "aarch64" => "aarch64",
        _ => arch.ToLowerInvariant()
    };

    private static string MapAzulOs(string os) => os.ToLowerInvariant() switch
    {
        "windows" => "windows",
        "linux" => "linux",
        "macos" or "osx" => "macos",
        _ => os.ToLowerInvariant()
    };

    /// <summary>
    /// Both 64-bit families map to the family names x86 and arm; the 64-bit width is sent
    /// separately as hw_bitness=64 in SearchAzulAsync.
    /// </summary>
    private static string MapAzulArch(string arch) => arch.ToLowerInvariant() switch
    {
        "x64" or "amd64" => "x86",
        "arm64" or "aarch64" => "arm",
        _ => arch.ToLowerInvariant()
    };

    private static string MapMojangPlatform(string os, string arch)
    {
        // Any architecture that is not arm64 or aarch64, including 32-bit names, is treated as
        // x64.
        var mojangArch = arch.Equals("arm64", StringComparison.OrdinalIgnoreCase) || arch.Equals("aarch64", StringComparison.OrdinalIgnoreCase)
            ? "arm64"
            : "x64";

        // Only windows, macos and osx are recognized by name, and any other OS becomes a linux
        // key, e.g. ("MacOS", "aarch64") gives "mac-os-arm64" and ("freebsd", "x64") gives
        // "linux".
        return (os.ToLowerInvariant(), mojangArch) switch
        {
            ("windows", "arm64") => "windows-arm64",
            ("windows", _) => "windows-x64",
            ("macos" or "osx", "arm64") => "mac-os-arm64",
            ("macos" or "osx", _) => "mac-os",
            (_, "arm64") => "linux-arm64",
            _ => "linux"
        };
    }

    /// <summary>
    /// Reads the leading digits of the major segment and skips a leading "1" in legacy form.
    /// "1.8.0_51" gives 8, "17.0.8" gives 17, "8u51" gives 8, and "1" alone gives 1 because it has
    /// only one part. Null or non-numeric text returns 0.
    /// </summary>
    public static int ParseJavaMajor(string version)
    {
        var normalized = version ?? string.Empty;
        var parts = normalized.Split(['.', '_', '-', '+']);
        var first = parts.Length > 1 && parts[0] == "1" ? 1 : 0;
        return int.TryParse(new string(parts[first].TakeWhile(char.IsDigit).ToArray()), out var major)
            ? major
            : 0;
    }

    /// <summary>
    /// The arms are tested in order, so majors 9 to 15 and 18 to 20 fall through to the default
    /// gamma component, e.g. 11 maps to java-runtime-gamma.
    /// </summary>
    private static string MapMojangComponent(int major) => major switch
    {
        <= 8 => "jre-legacy",
        16 => "java-runtime-alpha",
        17 => "java-runtime-gamma",
        >= 21 and < 25 => "java-runtime-delta",
        >= 25 => "java-runtime-epsilon",
        _ => "java-runtime-gamma"
    };

    private static bool TryGetObject(JsonElement root, string name, out JsonElement value)
    {
        // A property that exists but is not an object counts as missing, and value is reset to
        // default.
        if (TryGetProperty(root, name, out value) && value.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Scans every property with a case-insensitive comparison and returns the first match, so
    /// duplicate names differing only in case resolve to the earliest one. A non-object root is
    /// reported as missing.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            value = default;
            return false;
        }

        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, e.g. 17 becomes "17". Null, booleans, arrays and
    /// objects give null.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
        => TryGetProperty(root, name, out var value) ? value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null
        } : null;

    /// <summary>
    /// Accepts a JSON integer or a numeric string such as "1024". A fractional number or unparsable
    /// text gives null.
    /// </summary>
    private static long? GetInt64(JsonElement root, string name)
    {
        if (!TryGetProperty(root, name, out var value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
        {
            return number;
        }

        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed)
            ? parsed
            : null;
    }

    private static string Sanitize(string value)
    {
        // Uses the current platform's invalid file name characters, so the same version can
        // sanitize differently on different systems.
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var chars = value.Select(ch => invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '-' : ch).ToArray();
        // Invalid characters and whitespace become dashes, then edge dashes are trimmed, e.g. "
        // Java 17 " becomes "Java-17".
        return new string(chars).Trim('-');
    }
}
