/*
 * Maps a channel and culture pair to a JSON file under the app root's resources/manifests folder,
 * then reads or writes a resource pack manifest there. A read that yields null comes back as a
 * failed Result with a cache-miss code rather than an exception. Both reads and writes go through
 * the same name sanitizing, so they always agree on the path.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Resources;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Resources;

public sealed class FileResourceManifestCache : IResourceManifestCache
{
    private readonly AppPaths _paths;

    public FileResourceManifestCache(AppPaths paths)
    {
        this._paths = paths;
    }

    private string ManifestDirectory => Path.Combine(this._paths.Root, "resources", "manifests");

    /// <summary>
    /// Callers tell a miss apart by the "RESOURCE_MANIFEST_CACHE_MISS" code, not by a thrown error.
    /// </summary>
    public async Task<Result<ResourcePackManifest>> TryGetManifestAsync(string channel, string culture, CancellationToken cancellationToken)
    {
        var path = GetManifestPath(channel, culture);
        var manifest = await JsonFileStore.ReadAsync<ResourcePackManifest>(path, cancellationToken).ConfigureAwait(false);
        return manifest == null
            ? Result<ResourcePackManifest>.Fail("RESOURCE_MANIFEST_CACHE_MISS", "Resource manifest is not cached.")
            : Result<ResourcePackManifest>.Ok(manifest);
    }

    /// <summary>
    /// Overwrites any manifest already stored for the same sanitized channel and culture.
    /// </summary>
    public Task StoreManifestAsync(string channel, string culture, ResourcePackManifest manifest, CancellationToken cancellationToken)
    {
        return JsonFileStore.WriteAsync(GetManifestPath(channel, culture), manifest, cancellationToken);
    }

    /// <summary>
    /// The pair ("beta/x", "en-US") becomes "beta_x-en-US.json". Distinct inputs can collide after
    /// sanitizing, for example "a/b" and "a:b".
    /// </summary>
    private string GetManifestPath(string channel, string culture)
    {
        string file = Sanitize(channel) + "-" + Sanitize(culture) + ".json";
        return Path.Combine(this.ManifestDirectory, file);
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Slash, backslash and colon are replaced on every platform, not only where the OS forbids
        // them, so the name cannot form a subpath or drive prefix. Trimming happens after the
        // replacement.
        var sanitized = new string(value.Select(c => invalid.Contains(c) || c == '/' || c == '\\' || c == ':' ? '_' : c).ToArray()).Trim();
        // An empty or all-blank value maps to "_", so the file name is never just "-.json".
        return string.IsNullOrWhiteSpace(sanitized) ? "_" : sanitized;
    }
}
