// Stand-in for the launcher's version server (HttpLauncherUpdateService): a signed schema-2 update manifest and its package.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CalbeTia.Stub;

/// <summary>
/// Announces launcher 99.0.0 for every channel and platform, with a real package. The manifest is signed with an
/// RSA 3072 key made when the stand-in starts, which no launcher trusts: the launcher must refuse this update.
/// </summary>
public static partial class UpdateEndpoints
{
    private const string Version = "99.0.0";
    private const string MinimumSupportedVersion = "1.0.0";
    private const string KeyId = "stand-in";
    private const string PackageName = "ft-launcher-" + Version + ".zip";

    public static void Map(WebApplication app)
    {
        RSA key = RSA.Create(3072);
        byte[] package = Package();
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(package));
        DateTime now = DateTime.UtcNow;
        DateTime published = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        string publishedText = Date(published), expiresText = Date(published.AddDays(30));

        app.MapGet("/updates/launcher/{channel}/{file}", (HttpRequest request, string channel, string file) =>
        {
            string platform = file.EndsWith(".json", StringComparison.Ordinal) ? file[..^5] : string.Empty;
            if (channel is not ("stable" or "beta") || !PlatformPattern().IsMatch(platform))
            {
                return AuthEndpoints.Problem(404, "not_found", "No launcher release for that channel and platform.");
            }

            // The statement the launcher checks the signature against (UpdateManifestV2.Statement).
            string statement = string.Join('|', "ft-launcher-update", "v2", "ft-launcher", channel, platform, Version,
                MinimumSupportedVersion, package.Length.ToString(CultureInfo.InvariantCulture), sha256, publishedText, expiresText);
            string signature;
            lock (key)
            {
                signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(statement), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }

            return Results.Json(new
            {
                schema = 2,
                product = "ft-launcher",
                channel,
                platform,
                version = Version,
                minimumSupportedVersion = MinimumSupportedVersion,
                publishedAtUtc = publishedText,
                expiresAtUtc = expiresText,
                package = new { url = $"{StubState.BaseUrl(request)}/updates/packages/{PackageName}", size = package.Length, sha256 },
                releaseNotes = "Выпуск стенда: подписан ключом, которому лаунчер не доверяет.",
                keyId = KeyId,
                signature,
            }, StubState.Json);
        });
        app.MapGet("/updates/packages/{file}", (string file) => file == PackageName
            ? Results.Bytes(package, "application/zip")
            : AuthEndpoints.Problem(404, "not_found", "No such package."));
    }

    /// <summary>A zip the updater accepts: release-manifest.json with the version, and a payload that makes it
    /// as large as the launcher requires of a package (at least 1 MiB).</summary>
    private static byte[] Package()
    {
        using MemoryStream buffer = new();
        using (ZipArchive zip = new(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (StreamWriter manifest = new(zip.CreateEntry("release-manifest.json").Open()))
            {
                manifest.Write($$"""{"version":"{{Version}}"}""");
            }

            using Stream payload = zip.CreateEntry("stand-in-payload.bin", CompressionLevel.NoCompression).Open();
            payload.Write(RandomNumberGenerator.GetBytes((1 << 20) + 4096));
        }

        return buffer.ToArray();
    }

    private static string Date(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    [GeneratedRegex("^[a-z]{3,7}-(x64|arm64)\\z", RegexOptions.CultureInvariant)]
    private static partial Regex PlatformPattern();
}
