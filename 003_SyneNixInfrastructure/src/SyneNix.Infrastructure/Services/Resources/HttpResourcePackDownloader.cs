/*
 * Returns a resource pack or asset from the local cache, downloading it when needed, and never
 * returns a file whose SHA-256 differs from the value in its reference. Both methods follow the
 * same path: reject non-HTTPS URLs, rehash any cached copy, delete a mismatched copy, stream the
 * response into the cache, rehash the stored file and delete it again on mismatch. The cache owns
 * file placement and the verifier owns hashing.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Resources;

namespace SyneNix.Infrastructure.Services.Resources;

/// <summary>
/// Downloads resource packs and assets into the cache. A cached file is trusted only when its bytes
/// still match the manifest SHA-256; a mismatched file is dropped and re-downloaded, and when the
/// fetched bytes do not match either, the corrupt copy is dropped rather than served.
/// </summary>
public sealed class HttpResourcePackDownloader(
    HttpClient httpClient,
    IResourcePackCache cache,
    IResourcePackVerifier verifier) : IResourcePackDownloader
{
    public async Task<Result<CachedResourcePack>> DownloadPackAsync(
        ResourcePackReference reference,
        CancellationToken cancellationToken)
    {
        // The URL is checked before the cache is consulted, so a reference with a bad URL fails
        // even when a valid cached copy exists.
        if (!IsHttps(reference.Url))
        {
            return Result<CachedResourcePack>.Fail("RESOURCE_URL_INVALID", "Resource pack URL must be absolute HTTPS URL.");
        }

        var cached = await cache.TryGetPackAsync(reference, cancellationToken).ConfigureAwait(false);
        if (cached.Success && cached.Value is not null)
        {
            // A cached file is rehashed on every call, which reads the whole file each time but
            // catches files changed on disk since they were stored.
            var hashCheck = await verifier.VerifyFileSha256Async(cached.Value.FilePath, reference.Sha256, cancellationToken).ConfigureAwait(false);
            if (hashCheck.Success)
            {
                return cached;
            }

            // The stale copy is removed before downloading, so StorePackAsync does not start with
            // the old file still present.
            await cache.DeletePackAsync(reference, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the status is checked first and
            // the body is streamed into the cache instead of being buffered in memory.
            using var response = await httpClient.GetAsync(
                reference.Url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The numeric status goes into the message, for example "HTTP 404" for a missing
                // pack.
                return Result<CachedResourcePack>.Fail(
                    "RESOURCE_DOWNLOAD_FAILED",
                    $"Resource pack download failed with HTTP {(int)response.StatusCode}.");
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var stored = await cache.StorePackAsync(reference, stream, cancellationToken).ConfigureAwait(false);
            if (!stored.Success || stored.Value is null)
            {
                // A failed store is passed back unchanged, keeping the cache's own error code.
                return stored;
            }

            // The hash is computed over the file as written, not over the network stream, so it
            // covers anything the store step did.
            var hashCheck = await verifier.VerifyFileSha256Async(stored.Value.FilePath, reference.Sha256, cancellationToken).ConfigureAwait(false);
            if (!hashCheck.Success)
            {
                // Deleting here keeps a corrupt download out of the cache; the verifier's code is
                // returned so callers see a hash mismatch and not a network failure.
                await cache.DeletePackAsync(reference, cancellationToken).ConfigureAwait(false);
                return Result<CachedResourcePack>.Fail(hashCheck.ErrorCode, hashCheck.ErrorMessage);
            }

            return stored;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Timeouts and cancellation of the caller's token both land here as a download
            // failure.
            return Result<CachedResourcePack>.Fail("RESOURCE_DOWNLOAD_FAILED", "Resource pack cannot be downloaded.");
        }
    }

    /// <summary>
    /// Same flow as DownloadPackAsync, using the asset cache methods and RESOURCE_ASSET error
    /// codes.
    /// </summary>
    public async Task<Result<CachedResourceAsset>> DownloadAssetAsync(
        ResourceAsset asset,
        CancellationToken cancellationToken)
    {
        if (!IsHttps(asset.Url))
        {
            return Result<CachedResourceAsset>.Fail("RESOURCE_URL_INVALID", "Resource asset URL must be absolute HTTPS URL.");
        }

        var cached = await cache.TryGetAssetAsync(asset, cancellationToken).ConfigureAwait(false);
        if (cached.Success && cached.Value is not null)
        {
            var hashCheck = await verifier.VerifyFileSha256Async(cached.Value.FilePath, asset.Sha256, cancellationToken).ConfigureAwait(false);
            if (hashCheck.Success)
            {
                return cached;
            }

            await cache.DeleteAssetAsync(asset, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            using var response = await httpClient.GetAsync(
                asset.Url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Result<CachedResourceAsset>.Fail(
                    "RESOURCE_ASSET_DOWNLOAD_FAILED",
                    $"Resource asset download failed with HTTP {(int)response.StatusCode}.");
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var stored = await cache.StoreAssetAsync(asset, stream, cancellationToken).ConfigureAwait(false);
            if (!stored.Success || stored.Value is null)
            {
                return stored;
            }

            var hashCheck = await verifier.VerifyFileSha256Async(stored.Value.FilePath, asset.Sha256, cancellationToken).ConfigureAwait(false);
            if (!hashCheck.Success)
            {
                await cache.DeleteAssetAsync(asset, cancellationToken).ConfigureAwait(false);
                return Result<CachedResourceAsset>.Fail(hashCheck.ErrorCode, hashCheck.ErrorMessage);
            }

            return stored;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return Result<CachedResourceAsset>.Fail("RESOURCE_ASSET_DOWNLOAD_FAILED", "Resource asset cannot be downloaded.");
        }
    }

    private static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
}
