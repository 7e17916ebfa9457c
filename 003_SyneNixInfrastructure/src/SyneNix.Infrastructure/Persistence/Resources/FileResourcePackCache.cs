/*
 * Caches resource packs and assets as files under "resources" in the app root, with paths derived
 * only from each reference's kind, id, version or hash. Lookups check whether the file exists and
 * report a cache miss otherwise. Stores copy the given stream into a temporary file and move it
 * into place, and deletes remove the file if it is there. The returned hash is copied from the
 * reference rather than computed from the file contents.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Resources;
using SyneNix.Infrastructure.Persistence.Storage;

namespace SyneNix.Infrastructure.Persistence.Resources;

public sealed class FileResourcePackCache : IResourcePackCache
{
    private readonly AppPaths _paths;

    public FileResourcePackCache(AppPaths paths)
    {
        _paths = paths;
    }

    private string ResourceDirectory => Path.Combine(_paths.Root, "resources");

    public Task<Result<CachedResourcePack>> TryGetPackAsync(ResourcePackReference reference, CancellationToken cancellationToken)
    {
        // Cancellation is checked once up front, since the file checks after it are synchronous.
        cancellationToken.ThrowIfCancellationRequested();
        var path = GetPackPath(reference);
        if (!File.Exists(path))
        {
            return Task.FromResult(Result<CachedResourcePack>.Fail("RESOURCE_PACK_CACHE_MISS", "Resource pack is not cached."));
        }

        // The timestamp is the file's last write time, while the store methods report the time of
        // storing.
        return Task.FromResult(Result<CachedResourcePack>.Ok(new CachedResourcePack(
            reference,
            path,
            reference.Sha256,
            File.GetLastWriteTimeUtc(path))));
    }

    public async Task<Result<CachedResourcePack>> StorePackAsync(
        ResourcePackReference reference,
        Stream content,
        CancellationToken cancellationToken)
    {
        var filePath = GetPackPath(reference);
        await StoreFileAsync(filePath, content, cancellationToken).ConfigureAwait(false);
        return Result<CachedResourcePack>.Ok(new CachedResourcePack(reference, filePath, reference.Sha256, DateTimeOffset.UtcNow));
    }

    public Task DeletePackAsync(ResourcePackReference reference, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DeleteIfExists(GetPackPath(reference));
        return Task.CompletedTask;
    }

    public Task<Result<CachedResourceAsset>> TryGetAssetAsync(ResourceAsset asset, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = GetAssetPath(asset);
        if (!File.Exists(path))
        {
            return Task.FromResult(Result<CachedResourceAsset>.Fail("RESOURCE_ASSET_CACHE_MISS", "Resource asset is not cached."));
        }

        return Task.FromResult(Result<CachedResourceAsset>.Ok(new CachedResourceAsset(
            asset,
            path,
            asset.Sha256,
            File.GetLastWriteTimeUtc(path))));
    }

    public async Task<Result<CachedResourceAsset>> StoreAssetAsync(
        ResourceAsset asset,
        Stream content,
        CancellationToken cancellationToken)
    {
        var filePath = GetAssetPath(asset);
        await StoreFileAsync(filePath, content, cancellationToken).ConfigureAwait(false);
        return Result<CachedResourceAsset>.Ok(new CachedResourceAsset(asset, filePath, asset.Sha256, DateTimeOffset.UtcNow));
    }

    public Task DeleteAssetAsync(ResourceAsset asset, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DeleteIfExists(GetAssetPath(asset));
        return Task.CompletedTask;
    }

    private string GetPackPath(ResourcePackReference reference)
    {
        // Packs land in resources/packs/{kind}/{id}-{version}.json, so the same id and version
        // always map to the same file and a new store overwrites it.
        var directory = Path.Combine(ResourceDirectory, "packs", Sanitize(reference.Kind.ToString()));
        var fileName = $"{Sanitize(reference.Id)}-{Sanitize(reference.Version)}.json";
        return Path.Combine(directory, fileName);
    }

    private string GetAssetPath(ResourceAsset asset)
    {
        var extension = GetExtension(asset.Url);
        var directory = Path.Combine(ResourceDirectory, "assets", Sanitize(asset.Kind.ToString()));
        // Uses at most the first 12 hash characters: a hash "abcdef0123456789…" for asset "logo"
        // with a ".png" URL gives "logo-abcdef012345.png", while a shorter hash is used whole.
        var fileName = $"{Sanitize(asset.Id)}-{asset.Sha256[..Math.Min(12, asset.Sha256.Length)]}{extension}";
        return Path.Combine(directory, fileName);
    }

    private static async Task StoreFileAsync(string filePath, Stream content, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var tempPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The scoped using closes the temp file before the move; moving an open file would
            // fail.
            await using (var output = File.Create(tempPath))
            {
                await content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            // Overwrite is allowed, so storing the same pack or asset again replaces the cached
            // file.
            File.Move(tempPath, filePath, true);
        }
        finally
        {
            // Only does anything when copying or moving failed and left the temp file behind.
            DeleteIfExists(tempPath);
        }
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Same rule as in the localization service: invalid characters and separators become '_',
        // and a blank result becomes "_" so the file name never loses a segment.
        var sanitized = new string(value.Select(c => invalid.Contains(c) || c is '/' or '\\' or ':' ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "_" : sanitized;
    }

    private static string GetExtension(string url)
    {
        // Relative or malformed URLs fall back to ".bin".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return ".bin";
        }

        var extension = Path.GetExtension(uri.AbsolutePath);
        return string.IsNullOrWhiteSpace(extension) ? ".bin" : extension;
    }

    private static void DeleteIfExists(string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }
}
