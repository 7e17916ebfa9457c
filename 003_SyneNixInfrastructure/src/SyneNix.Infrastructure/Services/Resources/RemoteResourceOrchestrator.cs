using Microsoft.Extensions.Logging;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Resources;

namespace SyneNix.Infrastructure.Services.Resources;

/// <summary>
/// Applies remote resource packs: at start-up the cached manifest's packs already in the cache, on refresh
/// the freshly verified manifest's packs, downloading those not cached. A pack is applied only when its bytes
/// match the manifest SHA-256; a mismatched pack is refused and dropped from the cache. A failed required
/// pack fails the update, a failed optional one is only reported.
/// </summary>
public sealed class RemoteResourceOrchestrator(
    IRemoteResourceManifestService manifestService,
    IResourceManifestCache manifestCache,
    IResourcePackCache packCache,
    IResourcePackDownloader downloader,
    IResourcePackVerifier verifier,
    IEnumerable<IResourcePackApplier> appliers,
    IResourceUpdateDiagnosticsService diagnostics,
    ILogger<RemoteResourceOrchestrator> logger) : IRemoteResourceOrchestrator
{
    /// <summary>
    /// These phase labels go to the diagnostics record, one per entry point.
    /// </summary>
    private const string StartupPhase = "startup-cache";
    private const string RefreshPhase = "refresh";

    /// <summary>
    /// The appliers are materialized once. For each pack, the first applier with the same Kind is
    /// used.
    /// </summary>
    private readonly IReadOnlyList<IResourcePackApplier> _appliers = appliers.ToList();

    public async Task<ResourceUpdateResult> ApplyCachedAsync(ResourceManifestRequest request, CancellationToken cancellationToken)
    {
        var manifest = await manifestCache.TryGetManifestAsync(request.Channel, request.Culture, cancellationToken).ConfigureAwait(false);
        // A missing or failed cached manifest is an empty success, not a failure.
        var result = manifest is { Success: true, Value: { } cached }
            ? await ApplyPacksAsync(cached, request, download: false, cancellationToken).ConfigureAwait(false)
            : ResourceUpdateResult.EmptySuccess;
        await RecordAsync(StartupPhase, request, result, cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task<ResourceUpdateResult> RefreshAsync(ResourceManifestRequest request, CancellationToken cancellationToken)
    {
        var fetched = await manifestService.GetManifestAsync(request, cancellationToken).ConfigureAwait(false);
        ResourceUpdateResult result;
        if (fetched is { Success: true, Value: { } manifest })
        {
            result = await ApplyPacksAsync(manifest, request, download: true, cancellationToken).ConfigureAwait(false);
            // The manifest is cached only when no required pack failed. Asset and optional-pack
            // failures do not block it, so start-up can later apply its cached packs.
            if (result.Success)
            {
                await manifestCache.StoreManifestAsync(request.Channel, request.Culture, manifest, cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            logger.LogWarning("Resource manifest was not loaded: {Code} {Message}", fetched.ErrorCode, fetched.ErrorMessage);
            // A failed fetch applies nothing and leaves the previously cached manifest untouched.
            result = new ResourceUpdateResult(false, 0, 0,
            [
                new ResourceUpdateIssue(
                    fetched.ErrorCode ?? "RESOURCE_MANIFEST_UNAVAILABLE",
                    Loc.T("Не удалось получить манифест ресурсов.")),
            ]);
        }

        await RecordAsync(RefreshPhase, request, result, cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task<ResourceUpdateResult> ApplyPacksAsync(
        ResourcePackManifest manifest,
        ResourceManifestRequest request,
        bool download,
        CancellationToken cancellationToken)
    {
        // The requested culture goes last: applying a localization pack switches the interface to its culture.
        var packs = manifest.LocalizationPacks
            .OrderBy(pack => string.Equals(pack.Culture, request.Culture, StringComparison.OrdinalIgnoreCase))
            .Prepend(manifest.ThemePack)
            .OfType<ResourcePackReference>();
        // ThemePack may be null and OfType drops it. When present, the theme is always applied
        // before any localization pack.
        var issues = new List<ResourceUpdateIssue>();
        var success = true;
        var applied = 0;
        foreach (var reference in packs)
        {
            var issue = await ApplyPackAsync(reference, download, cancellationToken).ConfigureAwait(false);
            if (issue is null)
            {
                applied++;
                continue;
            }

            logger.LogWarning("Resource pack {PackId} {Version} was not applied: {Code}", reference.Id, reference.Version, issue.Code);
            issues.Add(issue);
            // Only a required pack clears success, and once cleared it stays false.
            success &= !reference.Required;
        }

        var assetsCached = 0;
        // Assets are cached only on refresh. At start-up assetsCached stays 0.
        if (download)
        {
            foreach (var asset in manifest.Assets)
            {
                var issue = await CacheAssetAsync(asset, cancellationToken).ConfigureAwait(false);
                if (issue is null)
                {
                    assetsCached++;
                }
                else
                {
                    logger.LogWarning("Resource asset {AssetId} was not cached: {Code}", asset.Id, issue.Code);
                    issues.Add(issue);
                }
            }
        }

        return new ResourceUpdateResult(success, applied, assetsCached, issues);
    }

    /// <summary>Applies one pack; null when applied (or, without download, when it is simply not cached yet).</summary>
    private async Task<ResourceUpdateIssue?> ApplyPackAsync(ResourcePackReference reference, bool download, CancellationToken cancellationToken)
    {
        // With no applier for the kind, the cache is not touched at all.
        var applier = _appliers.FirstOrDefault(candidate => candidate.Kind == reference.Kind);
        if (applier is null)
        {
            return new ResourceUpdateIssue("RESOURCE_PACK_KIND_UNSUPPORTED", Loc.T("Тип пакета ресурсов не поддерживается."), reference.Id);
        }

        try
        {
            var cached = await packCache.TryGetPackAsync(reference, cancellationToken).ConfigureAwait(false);
            CachedResourcePack pack;
            if (cached is { Success: true, Value: { } hit })
            {
                pack = hit;
            }
            else if (!download)
            {
                // A pack that is not cached yet returns no issue here, so the caller counts it as
                // applied.
                return null;
            }
            else
            {
                var downloaded = await downloader.DownloadPackAsync(reference, cancellationToken).ConfigureAwait(false);
                if (downloaded is not { Success: true, Value: { } fresh })
                {
                    return new ResourceUpdateIssue(
                        downloaded.ErrorCode ?? "RESOURCE_DOWNLOAD_FAILED",
                        Loc.T("Не удалось загрузить пакет ресурсов."),
                        reference.Id);
                }

                pack = fresh;
            }

            // Cached packs are re-hashed on every apply. A mismatch deletes the pack from the
            // cache, so the next refresh downloads it again.
            var hashCheck = await verifier.VerifyFileSha256Async(pack.FilePath, reference.Sha256, cancellationToken).ConfigureAwait(false);
            if (!hashCheck.Success)
            {
                await packCache.DeletePackAsync(reference, cancellationToken).ConfigureAwait(false);
                return new ResourceUpdateIssue(
                    hashCheck.ErrorCode ?? "RESOURCE_PACK_HASH_MISMATCH",
                    Loc.T("Контрольная сумма пакета ресурсов не совпадает: пакет отклонён."),
                    reference.Id);
            }

            var applyResult = await applier.ApplyAsync(reference, pack, cancellationToken).ConfigureAwait(false);
            return applyResult.Success
                ? null
                : new ResourceUpdateIssue(applyResult.ErrorCode ?? "RESOURCE_PACK_APPLY_FAILED", Loc.T("Не удалось применить пакет ресурсов."), reference.Id);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation propagates. Any other exception becomes an apply issue for this pack
            // only.
            logger.LogWarning(exception, "Resource pack {PackId} failed.", reference.Id);
            return new ResourceUpdateIssue("RESOURCE_PACK_APPLY_FAILED", Loc.T("Не удалось применить пакет ресурсов."), reference.Id);
        }
    }

    private async Task<ResourceUpdateIssue?> CacheAssetAsync(ResourceAsset asset, CancellationToken cancellationToken)
    {
        try
        {
            var downloaded = await downloader.DownloadAssetAsync(asset, cancellationToken).ConfigureAwait(false);
            if (downloaded is not { Success: true, Value: { } cached })
            {
                return new ResourceUpdateIssue(
                    downloaded.ErrorCode ?? "RESOURCE_ASSET_DOWNLOAD_FAILED",
                    Loc.T("Не удалось загрузить файл ресурсов."),
                    asset.Id);
            }

            var hashCheck = await verifier.VerifyFileSha256Async(cached.FilePath, asset.Sha256, cancellationToken).ConfigureAwait(false);
            if (hashCheck.Success)
            {
                return null;
            }

            // A mismatched asset is removed through the pack cache, just as a mismatched pack is.
            await packCache.DeleteAssetAsync(asset, cancellationToken).ConfigureAwait(false);
            return new ResourceUpdateIssue(
                hashCheck.ErrorCode ?? "RESOURCE_ASSET_HASH_MISMATCH",
                Loc.T("Контрольная сумма файла ресурсов не совпадает: файл отклонён."),
                asset.Id);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Resource asset {AssetId} failed.", asset.Id);
            return new ResourceUpdateIssue("RESOURCE_ASSET_DOWNLOAD_FAILED", Loc.T("Не удалось загрузить файл ресурсов."), asset.Id);
        }
    }

    private async Task RecordAsync(string phase, ResourceManifestRequest request, ResourceUpdateResult result, CancellationToken cancellationToken)
    {
        try
        {
            // Only IO and permission errors are swallowed here, so the update result still
            // returns. Other exceptions propagate.
            await diagnostics.RecordAsync(phase, request, result, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Resource update diagnostics were not recorded.");
        }
    }
}
