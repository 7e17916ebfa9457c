/*
 * Turns a server kind and version pair into a ServerPackage carrying a download URL, a local file
 * name and a start command, then downloads that file to disk. ResolveAsync routes each kind to its
 * own resolver. Fabric and Purpur build their URL without any request. Vanilla asks the Mojang
 * version service for the URL, Paper queries its builds API, and Forge and NeoForge read a Maven
 * metadata XML when no loader version is given, picking the highest match with CompareVersions.
 * DownloadAsync is the second step: it takes a resolved package and streams it into the target
 * directory.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using SyneNix.Core;
using SyneNix.Core.Models.Servers;
using SyneNix.Core.Services.Servers;
using SyneNix.Infrastructure.Services.Minecraft.Versions;

namespace SyneNix.Infrastructure.Services.Minecraft.Servers;

/// <summary>
/// Resolves server packages from official distribution APIs.
/// Vanilla comes from the Mojang version manifest; Fabric, Forge, NeoForge, Paper and Purpur come from
/// their official endpoints. Unknown kinds throw NotSupportedException so callers can report it clearly.
/// </summary>
public sealed class OfficialServerJarProviderService : IServerJarProviderService
{
    private readonly HttpClient httpClient;
    private readonly MojangGameVersionService mojangVersions;

    public OfficialServerJarProviderService(HttpClient httpClient, MojangGameVersionService mojangVersions)
    {
        this.httpClient = httpClient;
        this.mojangVersions = mojangVersions;
    }

    /// <summary>
    /// The discard arm catches any enum value outside the six handled kinds, including undefined
    /// numeric casts.
    /// </summary>
    public async Task<ServerPackage> ResolveAsync(LocalServerKind kind, string minecraftVersion, string loaderVersion, CancellationToken cancellationToken)
    {
        return kind switch
        {
            LocalServerKind.Vanilla => await ResolveVanillaAsync(minecraftVersion, cancellationToken),
            LocalServerKind.Fabric => ResolveFabric(minecraftVersion, loaderVersion),
            LocalServerKind.Forge => await ResolveForgeAsync(minecraftVersion, loaderVersion, cancellationToken),
            LocalServerKind.NeoForge => await ResolveNeoForgeAsync(minecraftVersion, loaderVersion, cancellationToken),
            LocalServerKind.Paper => await ResolvePaperAsync(minecraftVersion, cancellationToken),
            LocalServerKind.Purpur => ResolvePurpur(minecraftVersion),
            _ => throw new NotSupportedException($"Unsupported server type: {kind}"),
        };
    }

    /// <summary>
    /// Creates the directory if needed and overwrites any existing file of the same name, because
    /// File.Create truncates. The body is copied in 128 KiB chunks, and progress is reported as a
    /// fraction from 0 to 1. For a 307200-byte body the first full chunk reports 131072/307200 ≈
    /// 0.43.
    /// </summary>
    public async Task<string> DownloadAsync(ServerPackage package, string targetDirectory, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(targetDirectory);
        var targetPath = Path.Combine(targetDirectory, package.FileName);

        using var request = new HttpRequestMessage(HttpMethod.Get, package.DownloadUrl);
        request.Headers.UserAgent.ParseAdd(LauncherVersion.UserAgent);
        // ResponseHeadersRead lets the body be streamed chunk by chunk rather than buffered whole
        // before copying.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length header, total stays 0 and only the final 1.0 is reported.
        var total = response.Content.Headers.ContentLength ?? 0L;

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(targetPath);
        var buffer = new byte[128 * 1024];
        long done = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            done += read;
            if (total > 0)
            {
                progress?.Report((double)done / total);
            }
        }

        progress?.Report(1.0);
        return targetPath;
    }

    private async Task<ServerPackage> ResolveVanillaAsync(string minecraftVersion, CancellationToken cancellationToken)
    {
        var url = await mojangVersions.ResolveServerJarUrlAsync(minecraftVersion, cancellationToken);
        // The positional arguments are kind, Minecraft version, loader label, download URL, saved
        // file name and start command.
        return new(LocalServerKind.Vanilla, minecraftVersion, "vanilla", url, "server.jar", "java -jar server.jar nogui");
    }

    private static ServerPackage ResolveFabric(string minecraftVersion, string loaderVersion)
    {
        // A blank loader version is sent as the literal "latest" path segment and also stored as
        // the loader label. The installer segment is fixed.
        var loader = string.IsNullOrWhiteSpace(loaderVersion) ? "latest" : loaderVersion;
        var installer = "1.0.1";
        var url = $"https://meta.fabricmc.net/v2/versions/loader/{Uri.EscapeDataString(minecraftVersion)}/{Uri.EscapeDataString(loader)}/{installer}/server/jar";
        return new(LocalServerKind.Fabric, minecraftVersion, loader, url, "server.jar", "java -jar server.jar nogui");
    }

    private async Task<ServerPackage> ResolveForgeAsync(string minecraftVersion, string loaderVersion, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(loaderVersion))
        {
            loaderVersion = await ResolveForgeLoaderVersionAsync(minecraftVersion, cancellationToken);
        }

        // Forge coordinates join both versions, so "1.20.1" and "47.2.0" give
        // forge-1.20.1-47.2.0-installer.jar. Unlike the run-the-jar kinds, Forge and NeoForge pass
        // an extra true argument.
        var full = $"{minecraftVersion}-{loaderVersion}";
        var url = $"https://maven.minecraftforge.net/net/minecraftforge/forge/{full}/forge-{full}-installer.jar";
        return new(LocalServerKind.Forge, minecraftVersion, loaderVersion, url, "forge-installer.jar", "java -jar forge-installer.jar --installServer", true);
    }

    private async Task<ServerPackage> ResolveNeoForgeAsync(string minecraftVersion, string loaderVersion, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(loaderVersion))
        {
            loaderVersion = await ResolveNeoForgeLoaderVersionAsync(minecraftVersion, cancellationToken);
        }

        // Only the NeoForge version appears in the URL; the Minecraft version is kept just in the
        // returned package.
        var url = $"https://maven.neoforged.net/releases/net/neoforged/neoforge/{Uri.EscapeDataString(loaderVersion)}/neoforge-{Uri.EscapeDataString(loaderVersion)}-installer.jar";
        return new(LocalServerKind.NeoForge, minecraftVersion, loaderVersion, url, "neoforge-installer.jar", "java -jar neoforge-installer.jar --installServer", true);
    }

    private async Task<string> ResolveForgeLoaderVersionAsync(string minecraftVersion, CancellationToken cancellationToken)
    {
        // Collects every version element in the metadata, keeps those starting with
        // "<minecraftVersion>-", and takes the highest by CompareVersions.
        var versionsXml = await httpClient.GetStringAsync("https://maven.minecraftforge.net/net/minecraftforge/forge/maven-metadata.xml", cancellationToken);
        var xml = XDocument.Parse(versionsXml);
        var all = xml.Descendants("version").Select(x => x.Value).ToArray();
        var matches = all.Where(x => x.StartsWith($"{minecraftVersion}-", StringComparison.OrdinalIgnoreCase)).ToArray();
        var latest = matches.OrderBy(x => x, Comparer<string>.Create(CompareVersions)).LastOrDefault();
        // LastOrDefault returns null when nothing matches, which this check turns into an
        // InvalidOperationException.
        if (string.IsNullOrWhiteSpace(latest))
        {
            throw new InvalidOperationException($"Forge loader version was not found for Minecraft {minecraftVersion}.");
        }

        var prefix = $"{minecraftVersion}-";
        // Strips the Minecraft prefix, so "1.20.1-47.2.0" returns "47.2.0".
        return latest[prefix.Length..];
    }

    private async Task<string> ResolveNeoForgeLoaderVersionAsync(string minecraftVersion, CancellationToken cancellationToken)
    {
        var versionsXml = await httpClient.GetStringAsync("https://maven.neoforged.net/releases/net/neoforged/neoforge/maven-metadata.xml", cancellationToken);
        var xml = XDocument.Parse(versionsXml);
        var all = xml.Descendants("version").Select(x => x.Value).ToArray();
        // An empty prefix applies no filter, so the highest version in the whole list is chosen.
        var prefix = ToNeoForgePrefix(minecraftVersion);
        var matches = all
            .Where(x => string.IsNullOrWhiteSpace(prefix) || x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return matches.OrderBy(x => x, Comparer<string>.Create(CompareVersions)).LastOrDefault()
            ?? throw new InvalidOperationException($"NeoForge loader version was not found for Minecraft {minecraftVersion}.");
    }

    /// <summary>
    /// Compares segment by segment after splitting on '.' and '-'. Numbers compare numerically, so
    /// "47.10.0" ranks above "47.2.0". A numeric segment beats a non-numeric one, and text segments
    /// compare case-insensitively. A missing segment ranks below a numeric one, so "1.0" sorts
    /// before "1.0.5", but above a text one, so "1.0" sorts after "1.0-beta".
    /// </summary>
    private static int CompareVersions(string? left, string? right)
    {
        var a = (left ?? string.Empty).Split('.', '-');
        var b = (right ?? string.Empty).Split('.', '-');
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : null;
            var y = i < b.Length ? b[i] : null;
            var xIsNumber = long.TryParse(x, out var xNumber);
            var yIsNumber = long.TryParse(y, out var yNumber);
            int result;
            if (xIsNumber && yIsNumber)
            {
                result = xNumber.CompareTo(yNumber);
            }
            else if (xIsNumber || yIsNumber)
            {
                result = xIsNumber ? 1 : -1;
            }
            else if (x is null || y is null)
            {
                // A null here means this string ran out of segments while the other still has a
                // non-numeric one.
                result = x is null ? (y is null ? 0 : 1) : -1;
            }
            else
            {
                result = string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }

            if (result != 0)
            {
                return result;
            }
        }

        return 0;
    }

    private static string ToNeoForgePrefix(string minecraftVersion)
    {
        // Drops the first segment and ends with a dot: "1.20.4" gives "20.4.", and "1.21" gives
        // "21.0." because the patch defaults to "0". Fewer than two parts, or a non-numeric second
        // part, yields an empty prefix.
        var parts = minecraftVersion.Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !int.TryParse(parts[1], out var minor))
        {
            return string.Empty;
        }

        var patch = parts.Length >= 3 ? parts[2] : "0";
        return $"{minor}.{patch}.";
    }

    private async Task<ServerPackage> ResolvePaperAsync(string minecraftVersion, CancellationToken cancellationToken)
    {
        // GetFromJsonAsync throws on a non-success status; a null body gets its own error.
        var builds = await httpClient.GetFromJsonAsync<PaperBuilds>(
            $"https://api.papermc.io/v2/projects/paper/versions/{Uri.EscapeDataString(minecraftVersion)}/builds",
            cancellationToken) ?? throw new InvalidOperationException("PaperMC builds response is empty.");

        // The highest build number wins. The API's file name is used only to build the URL, while
        // the file is saved as server.jar and the build number becomes the loader label.
        var build = builds.Builds.OrderByDescending(x => x.Build).FirstOrDefault()
                    ?? throw new InvalidOperationException($"PaperMC has no builds for {minecraftVersion}.");
        var fileName = build.Downloads.Application.Name;
        var url = $"https://api.papermc.io/v2/projects/paper/versions/{Uri.EscapeDataString(minecraftVersion)}/builds/{build.Build}/downloads/{Uri.EscapeDataString(fileName)}";
        return new(LocalServerKind.Paper, minecraftVersion, build.Build.ToString(), url, "server.jar", "java -jar server.jar nogui");
    }

    private static ServerPackage ResolvePurpur(string minecraftVersion)
    {
        // No lookup is made; the "latest" label mirrors the URL path.
        var url = "https://api.purpurmc.org/v2/purpur/" + Uri.EscapeDataString(minecraftVersion) + "/latest/download";
        return new(LocalServerKind.Purpur, minecraftVersion, "latest", url, "server.jar", "java -jar server.jar nogui");
    }

    /// <summary>
    /// These records bind only the JSON fields this class reads; other fields in the PaperMC
    /// response are not mapped.
    /// </summary>
    private sealed record PaperBuilds([property: JsonPropertyName("builds")] IReadOnlyList<PaperBuild> Builds);

    private sealed record PaperBuild([property: JsonPropertyName("build")] int Build, [property: JsonPropertyName("downloads")] PaperDownloads Downloads);

    private sealed record PaperDownloads([property: JsonPropertyName("application")] PaperDownload Application);

    private sealed record PaperDownload([property: JsonPropertyName("name")] string Name);
}
