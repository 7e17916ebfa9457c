/*
 * Runs RemoteResourceOrchestrator with real file caches and real diagnostics, but a scripted
 * manifest source and downloader. The first refresh gets a pack whose SHA-256 matches: it is
 * applied, and its manifest is cached. The second manifest names the hash of other bytes than
 * those served. That pack is refused and reported, and it is gone from the pack cache while the
 * cached manifest stays at 1.0.0. A final ApplyCachedAsync applies the cached manifest's pack
 * again using the cache alone, and logs a "startup-cache" diagnostic.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SyneNix.Core.Common;
using SyneNix.Core.Models.Localization;
using SyneNix.Core.Models.Resources;
using SyneNix.Core.Services.Localization;
using SyneNix.Core.Services.Resources;
using SyneNix.Infrastructure.Persistence.Localization;
using SyneNix.Infrastructure.Persistence.Resources;
using SyneNix.Infrastructure.Persistence.Storage;
using SyneNix.Infrastructure.Services.Resources;

namespace SyneNix.Tests.Infrastructure;

public sealed class RemoteResourceOrchestratorTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// One request used for every call: app version 1.0.0, channel "stable", culture en-US.
    /// </summary>
    private static readonly ResourceManifestRequest Request = new("1.0.0", "stable", "en-US");

    [Fact]
    public async Task AMatchingPackIsAppliedAndCachedWhileATamperedOneIsRefusedDroppedAndReported()
    {
        AppPaths paths = TestDataRoot.NewPaths();
        var good = PackBytes("1.0.0", "Play");
        var manifests = new FakeManifestService();
        var runtime = new RecordingLocalizationRuntime();
        var packCache = new FileResourcePackCache(paths);
        var manifestCache = new FileResourceManifestCache(paths);
        var diagnostics = new JsonResourceUpdateDiagnosticsService(paths);
        var orchestrator = new RemoteResourceOrchestrator(
            manifests,
            manifestCache,
            packCache,
            new CacheWritingDownloader(packCache, new Dictionary<string, byte[]>
            {
                ["1.0.0"] = good,
                ["2.0.0"] = PackBytes("2.0.0", "Tampered"),
            }),
            new ResourcePackVerifier(new ResourcePackVerificationOptions()),
            [new LocalizationResourcePackApplier(runtime)],
            diagnostics,
            NullLogger<RemoteResourceOrchestrator>.Instance);

        // Reference builds the id from the first character of the version: "1.0.0" gives "v1" and
        // "2.0.0" gives "v2".
        var v1 = Reference("1.0.0", Sha256(good));
        manifests.Manifest = Manifest("1.0.0", v1);
        var applied = await orchestrator.RefreshAsync(Request, None);

        Assert.True(applied.Success);
        Assert.Equal(1, applied.PacksApplied);
        Assert.Equal(["Play"], runtime.Applied.Select(pack => pack.Strings["play"]));
        // A successful refresh leaves its manifest in the manifest cache.
        Assert.Equal("1.0.0", (await manifestCache.TryGetManifestAsync("stable", "en-US", None)).Value!.Version);

        // v2 names the SHA-256 of other bytes than those served.
        var v2 = Reference("2.0.0", Sha256(PackBytes("2.0.0", "Genuine")));
        manifests.Manifest = Manifest("2.0.0", v2);
        var refused = await orchestrator.RefreshAsync(Request, None);

        Assert.False(refused.Success);
        Assert.Equal(0, refused.PacksApplied);
        // Exactly one issue, and it names the refused pack's id.
        Assert.Equal("v2", Assert.Single(refused.Issues).ResourceId);
        // No further pack reached the runtime, so the "Play" pack applied earlier is still the
        // only one.
        Assert.Single(runtime.Applied);
        // The downloader stored the tampered bytes under this reference, so their absence here
        // means the orchestrator removed them after the hash check failed.
        Assert.False((await packCache.TryGetPackAsync(v2, None)).Success);
        Assert.Equal("1.0.0", (await manifestCache.TryGetManifestAsync("stable", "en-US", None)).Value!.Version);

        var history = await diagnostics.ListAsync(10, None);
        Assert.Equal(["refresh", "refresh"], history.Select(entry => entry.Phase));
        // Diagnostics are listed with the refused refresh first, followed by the earlier
        // successful one.
        Assert.Equal([false, true], history.Select(entry => entry.Success));
        Assert.Equal("RESOURCE_SHA256_MISMATCH", history[0].FirstIssueCode);

        // At the next start the cached manifest's pack is applied again from the cache alone.
        var startup = await orchestrator.ApplyCachedAsync(Request, None);
        Assert.True(startup.Success);
        Assert.Equal(1, startup.PacksApplied);
        // The pack applied from the cache is the second one the runtime received.
        Assert.Equal(2, runtime.Applied.Count);
        Assert.Equal("startup-cache", (await diagnostics.GetLatestAsync(None)).Phase);
    }

    private static ResourcePackReference Reference(string version, string sha256) =>
        new("v" + version[0], ResourcePackKind.Localization, version, $"https://cdn.example/en-US-{version}.json", sha256, true, "en-US", []);

    private static ResourcePackManifest Manifest(string version, ResourcePackReference pack) =>
        new("1.0", "synenix-resources", version, "stable", "0.0.1", "99.0.0", null, [pack], [], 100, null);

    /// <summary>
    /// Pack JSON whose bytes depend on the version and the "play" text, so "Genuine" and "Tampered"
    /// for the same version give different hashes.
    /// </summary>
    private static byte[] PackBytes(string version, string play) => Encoding.UTF8.GetBytes(
        $$$"""{"schemaVersion":"1.0","culture":"en-US","version":"{{{version}}}","fallback":[],"strings":{"play":"{{{play}}}"},"signature":{"algorithm":"RS256","keyId":"k","value":"AA=="}}""");

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, while the verifier tests pass lowercase, so the
    /// hash comparison must ignore case.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Returns whatever Manifest holds at call time, so the test can switch manifests between
    /// refreshes. It must be set before the first call.
    /// </summary>
    private sealed class FakeManifestService : IRemoteResourceManifestService
    {
        public ResourcePackManifest? Manifest { get; set; }

        public Task<Result<ResourcePackManifest>> GetManifestAsync(ResourceManifestRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(Result<ResourcePackManifest>.Ok(Manifest!));
    }

    /// <summary>Serves fixed bytes per pack version into the real cache, without checking them.</summary>
    private sealed class CacheWritingDownloader(IResourcePackCache cache, Dictionary<string, byte[]> bytesByVersion) : IResourcePackDownloader
    {
        /// <summary>
        /// Unknown versions throw KeyNotFoundException from the dictionary, so only 1.0.0 and 2.0.0
        /// can be downloaded.
        /// </summary>
        public Task<Result<CachedResourcePack>> DownloadPackAsync(ResourcePackReference reference, CancellationToken cancellationToken) =>
            cache.StorePackAsync(reference, new MemoryStream(bytesByVersion[reference.Version]), cancellationToken);

        public Task<Result<CachedResourceAsset>> DownloadAssetAsync(ResourceAsset asset, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Records every pack it receives and serves Translate from the last one applied.
    /// </summary>
    private sealed class RecordingLocalizationRuntime : ILocalizationRuntimeService
    {
        public List<LocalizationPack> Applied { get; } = [];

        /// <summary>
        /// Before any pack arrives, Current is an empty ru-RU snapshot marked "not-loaded".
        /// </summary>
        public LocalizationRuntimeSnapshot Current { get; private set; } =
            new("ru-RU", [], new Dictionary<string, string>(), "not-loaded", DateTimeOffset.UnixEpoch);

        public Task<Result<LocalizationRuntimeSnapshot>> ApplyPackAsync(LocalizationPack pack, CancellationToken cancellationToken)
        {
            Applied.Add(pack);
            Current = new LocalizationRuntimeSnapshot(pack.Culture, [pack.Culture], pack.Strings, "signed-pack", DateTimeOffset.UtcNow);
            return Task.FromResult(Result<LocalizationRuntimeSnapshot>.Ok(Current));
        }

        public Task<Result<LocalizationRuntimeSnapshot>> UseCultureAsync(string culture, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        /// <summary>
        /// Unknown keys translate to themselves.
        /// </summary>
        public string Translate(string key) => Current.Strings.GetValueOrDefault(key, key);
    }
}
