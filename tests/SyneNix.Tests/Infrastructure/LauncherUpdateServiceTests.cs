/*
 * Drives HttpLauncherUpdateService through checking for an update and staging it, under two
 * setups. First it uses standIn.Settings with only the pinned keys trusted: the newer release is
 * seen but refused, and staging must throw and leave no files. Then an in-memory
 * HttpMessageHandler serves a manifest and a zip package signed with a key the options trust. That
 * update must be offered, marked mandatory, and staged with both checks passed. The Service helper
 * shares one LauncherUpdateVerificationOptions between the service and its verifier, so both judge
 * signatures against the same keys.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Models.Updates;
using SyneNix.Infrastructure.Security.Updates;
using SyneNix.Infrastructure.Services.External.LauncherUpdates;

namespace SyneNix.Tests.Infrastructure;

public sealed class LauncherUpdateServiceTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Http = new();
    /// <summary>
    /// UTC timestamp with a literal Z and whole seconds, used for publishedAtUtc and expiresAtUtc
    /// in the served manifest.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    [Fact]
    public async Task OnlyAnUpdateSignedByATrustedKeyIsOfferedAndStaged()
    {
        var paths = TestDataRoot.NewPaths();
        var staging = Path.Combine(paths.Root, "staging");
        var pinned = new LauncherUpdateVerificationOptions { TrustedPublicKeysPemByKeyId = PinnedUpdateKeys.All };
        var standInUpdates = Service(Http, standIn.Settings, pinned, paths.Root);

        // The stand-in signs 99.0.0 with a key of its own, which the launcher does not trust.
        var refused = await standInUpdates.CheckAsync("1.0.0", "stable", None);

        // The refused check still reports the latest version it saw, but marks nothing available
        // and fills CheckError instead.
        Assert.Equal("99.0.0", refused.LatestVersion);
        Assert.False(refused.UpdateAvailable);
        Assert.Contains("доверенным ключом", refused.CheckError);
        // The second copy claims the update is available and error-free, so staging has to refuse
        // on its own checks rather than trust the flags on the object it is given.
        foreach (var update in new[] { refused, refused with { UpdateAvailable = true, CheckError = null } })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => standInUpdates.DownloadAndStageAsync(update, staging, null, None));
        }

        // Passes when the staging folder was never created or is still empty.
        Assert.False(Directory.Exists(staging) && Directory.EnumerateFileSystemEntries(staging).Any());

        // The same flow with a key the launcher trusts offers the update and stages its package.
        using var key = RSA.Create(3072);
        var trusted = new LauncherUpdateVerificationOptions
        {
            TrustedPublicKeysPemByKeyId = new Dictionary<string, string> { ["release-1"] = key.ExportSubjectPublicKeyInfoPem() }
        };
        // The manifest URL below includes this platform and the signed statement names it too, so
        // both must agree with what the service asks for.
        var platform = UpdateManifestV2.CurrentPlatform;
        var package = Package("2.1.0");
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(package));
        // Published one hour ago and valid for 30 days, so the release is already out and not yet
        // expired at run time.
        var published = DateTimeOffset.UtcNow.AddHours(-1);
        var statement = UpdateManifestV2.Statement("stable", platform, "2.1.0", "2.0.0", package.Length, sha256, published, published.AddDays(30));
        // The manifest fields repeat the statement's channel, platform, versions, size, hash and
        // dates. The signature covers only the statement text.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 2, product = "ft-launcher", channel = "stable", platform, version = "2.1.0", minimumSupportedVersion = "2.0.0",
            publishedAtUtc = published.ToString(DateFormat, CultureInfo.InvariantCulture), expiresAtUtc = published.AddDays(30).ToString(DateFormat, CultureInfo.InvariantCulture),
            package = new { url = "https://updates.test/packages/ft-launcher-2.1.0.zip", size = package.Length, sha256 },
            releaseNotes = "Исправления.", keyId = "release-1",
            signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(statement), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        });
        // Only these two exact URLs are served. Any other request gets a 404, so the service must
        // build the manifest URL as base, channel and platform plus ".json".
        var server = new HttpClient(new Served(new()
        {
            [$"https://updates.test/launcher/stable/{platform}.json"] = manifest,
            ["https://updates.test/packages/ft-launcher-2.1.0.zip"] = package,
        }));
        var updates = Service(server, new LauncherSettings { LauncherVersionManifestUrl = "https://updates.test/launcher" }, trusted, paths.Root);

        // The channel is passed as "Stable" while only the lowercase URL is served, so this check
        // succeeds only if the channel is lowercased.
        var offered = await updates.CheckAsync("1.0.0", "Stable", None);
        var staged = await updates.DownloadAndStageAsync(offered, staging, null, None);

        Assert.True(offered.UpdateAvailable, offered.CheckError);
        // Expected to be mandatory; the current version 1.0.0 is below the manifest's
        // minimumSupportedVersion of 2.0.0.
        Assert.True(offered.IsMandatory);
        Assert.False((await updates.CheckAsync("2.1.0", "stable", None)).UpdateAvailable);
        Assert.True(staged.Sha256Verified && staged.SignatureVerified);
        // The package is staged in a subfolder named after the version, e.g. staging/2.1.0.
        Assert.Equal(Path.Combine(staging, "2.1.0"), Path.GetDirectoryName(staged.PackagePath));
        Assert.Equal(package, await File.ReadAllBytesAsync(staged.PackagePath, None));
    }

    /// <summary>
    /// The state store keeps its JSON file under the run's own root, so separate runs do not share
    /// update state.
    /// </summary>
    private static HttpLauncherUpdateService Service(HttpClient http, LauncherSettings settings, LauncherUpdateVerificationOptions options, string root)
        => new(http, new MemorySettings(settings), options, new LauncherUpdatePackageVerifier(options),
            new LauncherUpdateStateStore(Path.Combine(root, "launcher-update-state.json")));

    /// <summary>
    /// Builds an in-memory zip with a small release manifest naming the version, plus a payload
    /// entry. The payload holds MinPackageBytes + 1 random bytes stored uncompressed, so the
    /// package is larger than UpdateManifestV2.MinPackageBytes.
    /// </summary>
    private static byte[] Package(string version)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
        // archive writes the zip's central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The writer is disposed before the next entry is created because a ZipArchive in
            // Create mode allows only one open entry stream at a time.
            using (var manifest = new StreamWriter(zip.CreateEntry("release-manifest.json").Open()))
            {
                manifest.Write($$"""{"version":"{{version}}"}""");
            }

            using var payload = zip.CreateEntry("SyneNix.dll", CompressionLevel.NoCompression).Open();
            payload.Write(RandomNumberGenerator.GetBytes((int)UpdateManifestV2.MinPackageBytes + 1));
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Answers by exact AbsoluteUri match: the stored bytes with 200, anything else with 404.
    /// </summary>
    private sealed class Served(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
