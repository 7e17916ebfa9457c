/*
 * Lists Minecraft versions from the version manifest, installs one through the install service,
 * and resolves a version's server jar download address. The manifest address comes from the
 * settings on every call: a community mirror when enabled and valid, otherwise the official
 * constant. Listing marks each entry as installed by probing the game and instance directories,
 * and if the fetch or parse fails it falls back to the version folders already on disk.
 * Installation maps per-stage progress from the installer onto one overall scale for the caller.
 */
using System.Net.Http.Json;
using SyneNix.Core;
using SyneNix.Core.Models.Builds;
using SyneNix.Core.Models.Minecraft;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Builds;
using SyneNix.Core.Services.Settings;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Minecraft.Installers;

namespace SyneNix.Infrastructure.Services.Minecraft.Versions;

public sealed class MojangGameVersionService : IGameVersionService
{
    /// <summary>
    /// Shared by manifest requests, server jar resolution, file downloads and the installer built
    /// per install.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ISettingsService _settingsService;
    private readonly AppPaths _paths;
    private const string OfficialManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    public MojangGameVersionService(HttpClient httpClient, ISettingsService settingsService, AppPaths paths)
    {
        _httpClient = httpClient;
        _settingsService = settingsService;
        _paths = paths;
    }

    public async Task<IReadOnlyList<GameVersion>> GetAvailableVersionsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The mirror choice is re-read from settings here, so a settings change applies to the
            // next listing without rebuilding the service.
            using var request = new HttpRequestMessage(HttpMethod.Get, await GetManifestUriAsync(cancellationToken));
            request.Headers.UserAgent.ParseAdd($"{LauncherVersion.UserAgent} (+https://launcher.example)");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var manifest = await response.Content.ReadFromJsonAsync<MojangVersionManifest>(cancellationToken);
            // A manifest that deserializes to null yields an empty list rather than the on-disk
            // fallback.
            return manifest?.Versions
                .Select(x => new GameVersion(x.Id, x.Type, x.Url, x.ReleaseTime, IsInstalled(x.Id)))
                .ToList() ?? new List<GameVersion>();
        }
        catch
        {
            return GetInstalledFallback();
        }
    }

    public async Task InstallVersionAsync(string versionId, string targetDirectory, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken);
        var installer = new MinecraftInstallService(_httpClient);
        // Each installer stage gets a slice of the overall 0 to 1 range, and the stage's own
        // percent is treated as a fraction of that slice.
        var stageWeights = new Dictionary<MinecraftInstallStage, (double Start, double End)>
        {
            [MinecraftInstallStage.ResolveVersion] = (0.00, 0.05),
            [MinecraftInstallStage.DownloadVersionJson] = (0.05, 0.10),
            [MinecraftInstallStage.DownloadClientJar] = (0.10, 0.25),
            [MinecraftInstallStage.DownloadLibraries] = (0.25, 0.55),
            [MinecraftInstallStage.ExtractNatives] = (0.55, 0.62),
            [MinecraftInstallStage.DownloadAssets] = (0.62, 0.92),
            [MinecraftInstallStage.DownloadLoggingConfig] = (0.92, 0.97),
            [MinecraftInstallStage.Complete] = (1.00, 1.00)
        };
        var mapping = new Progress<MinecraftInstallProgress>(progressInfo =>
        {
            // A stage without a slice has its percent passed through unchanged rather than scaled.
            if (!stageWeights.TryGetValue(progressInfo.Stage, out var range))
            {
                progress?.Report(progressInfo.Percent);
                return;
            }

            var stageSpan = range.End - range.Start;
            // For example, DownloadLibraries at 0.5 gives 0.25 + 0.30 × 0.5 = 0.40 overall.
            var overallPercent = range.Start + stageSpan * progressInfo.Percent;
            progress?.Report(overallPercent);
        });
        // The mirror base goes to the installer only when community mirrors are allowed, while the
        // legacy FML library base is always passed as stored.
        await installer.InstallAsync(
            new MinecraftInstallRequest(
                versionId,
                targetDirectory,
                settings.AllowCommunityMirrors ? settings.ResourceMirrorBaseUrl : null,
                settings.LegacyFmlLibraryBaseUrl),
            mapping,
            cancellationToken);
    }

    /// <summary>
    /// Unlike listing, every failure here throws: a missing id, an empty package or a package
    /// without a usable server entry.
    /// </summary>
    internal async Task<string> ResolveServerJarUrlAsync(string versionId, CancellationToken cancellationToken)
    {
        var manifest = await DownloadManifestAsync(cancellationToken);
        // Ids are matched ignoring case, and the first match wins if the manifest repeats an id.
        var item = manifest.Versions.FirstOrDefault(x => x.Id.Equals(versionId, StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidOperationException($"Minecraft version '{versionId}' was not found in version manifest.");

        // The manifest entry's URL points at the per-version package JSON, whose downloads map
        // holds the jar entries.
        var package = await _httpClient.GetFromJsonAsync<MojangVersionPackage>(item.Url, cancellationToken)
                      ?? throw new InvalidOperationException($"Minecraft version package '{versionId}' is empty.");
        if (!package.Downloads.TryGetValue("server", out var serverDownload) || string.IsNullOrWhiteSpace(serverDownload.Url))
        {
            throw new InvalidOperationException($"Minecraft version '{versionId}' has no official server jar download.");
        }

        return serverDownload.Url;
    }

    /// <summary>
    /// Same request as listing but with the bare user agent, and a null body throws instead of
    /// returning an empty list.
    /// </summary>
    private async Task<MojangVersionManifest> DownloadManifestAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, await GetManifestUriAsync(cancellationToken));
        request.Headers.UserAgent.ParseAdd(LauncherVersion.UserAgent);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MojangVersionManifest>(cancellationToken)
            ?? throw new InvalidOperationException("Mojang version manifest is empty.");
    }

    private async Task<Uri> GetManifestUriAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken);
        // A mirror setting that is not an absolute URI is ignored and the official manifest is
        // used.
        if (settings.AllowCommunityMirrors && Uri.TryCreate(settings.ResourceMirrorBaseUrl, UriKind.Absolute, out var mirror))
        {
            // Standard relative URI resolution applies: a base path ending in a slash keeps its
            // path, while without the slash its last segment is replaced by the manifest path.
            return new Uri(mirror, "mc/game/version_manifest_v2.json");
        }
        return new Uri(OfficialManifestUrl);
    }

    /// <summary>
    /// A version counts as installed if its JSON exists either under the shared game versions
    /// folder or inside an instance folder of the same name.
    /// </summary>
    private bool IsInstalled(string versionId)
    {
        var jsonPath = Path.Combine(_paths.GameDirectory, "versions", versionId, versionId + ".json");
        if (File.Exists(jsonPath))
        {
            return true;
        }

        var instanceJsonPath = Path.Combine(_paths.InstancesDirectory, versionId, versionId + ".json");
        return File.Exists(instanceJsonPath);
    }

    /// <summary>
    /// Only the shared versions folder is scanned, so versions present only in instance folders are
    /// not listed here.
    /// </summary>
    private IReadOnlyList<GameVersion> GetInstalledFallback()
    {
        var versionsRoot = Path.Combine(_paths.GameDirectory, "versions");
        if (!Directory.Exists(versionsRoot))
        {
            return [];
        }

        return Directory.EnumerateDirectories(versionsRoot)
            .Select(Path.GetFileName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => new GameVersion(x!, "installed", string.Empty, DateTimeOffset.MinValue, true))
            .ToList();
    }

    /// <summary>
    /// Progress for this file is mapped into the caller's start to end range so several downloads
    /// can share one bar.
    /// </summary>
    private async Task DownloadFileAsync(string url, string targetPath, string? expectedSha1, IProgress<double>? progress, double start, double end, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        // Reading only the headers first lets the body stream in chunks instead of being buffered
        // whole.
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length the total is zero and no progress is reported for this file.
        var total = response.Content.Headers.ContentLength ?? 0L;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(targetPath);

        var buffer = new byte[128 * 1024];
        long readTotal = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read is 0)
            {
                break;
            }

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            readTotal += read;
            if (total > 0)
            {
                // For example, with start 0.10, end 0.25 and 512 of 1024 bytes read, this reports
                // 0.10 + 0.15 × 0.5 = 0.175.
                progress?.Report(start + (end - start) * readTotal / total);
            }
        }

        if (!string.IsNullOrWhiteSpace(expectedSha1))
        {
            // The expected hash is written to a sibling file with a .sha1 suffix next to the
            // downloaded file.
            await File.WriteAllTextAsync(targetPath + ".sha1", expectedSha1, cancellationToken);
        }
    }

    /// <summary>
    /// These records mirror the JSON property names of the manifest and version package so
    /// System.Text.Json can bind them.
    /// </summary>
    private sealed record MojangVersionManifest([property: System.Text.Json.Serialization.JsonPropertyName("versions")] IReadOnlyList<MojangVersionItem> Versions);
    private sealed record MojangVersionItem(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("type")] string Type,
        [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url,
        [property: System.Text.Json.Serialization.JsonPropertyName("releaseTime")] DateTimeOffset ReleaseTime);

    private sealed record MojangVersionPackage([property: System.Text.Json.Serialization.JsonPropertyName("downloads")] IReadOnlyDictionary<string, MojangDownload> Downloads);
    private sealed record MojangDownload(
        [property: System.Text.Json.Serialization.JsonPropertyName("sha1")] string? Sha1,
        [property: System.Text.Json.Serialization.JsonPropertyName("size")] long Size,
        [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url);

    /// <summary>
    /// Produces the same GameVersion as the projection used in listing, including the on-disk
    /// installed check.
    /// </summary>
    private GameVersion MapVersion(MojangVersionItem x)
    {
        return new GameVersion(
            x.Id,
            x.Type,
            x.Url,
            x.ReleaseTime,
            IsInstalled(x.Id));
    }
}
