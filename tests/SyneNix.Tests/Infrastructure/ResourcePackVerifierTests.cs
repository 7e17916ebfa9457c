/*
 * Exercises ResourcePackVerifier's checks one by one, with a fresh RSA key trusted under the id
 * "resources-1" and the current launcher version set to 1.4.0. The signed bytes are the manifest
 * serialized with the Web JSON defaults while Signature is still null. The test expects the
 * verifier to rebuild that same payload, so changing any field afterwards breaks the signature.
 * The tests also cover an unsigned manifest, an http asset URL, a minimum launcher version above
 * the current one, and file hash checks in either letter case.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyneNix.Core.Models.Resources;
using SyneNix.Infrastructure.Services.Resources;

namespace SyneNix.Tests.Infrastructure;

public sealed class ResourcePackVerifierTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task OnlyTheManifestAsSignedPassesAndAFileMustMatchItsHash()
    {
        using var rsa = RSA.Create(2048);
        ResourcePackVerifier verifier = new(new ResourcePackVerificationOptions
        {
            CurrentLauncherVersion = new Version(1, 4, 0),
            PublicKeysPemByKeyId = new Dictionary<string, string> { ["resources-1"] = rsa.ExportSubjectPublicKeyInfoPem() }
        });
        var content = Encoding.UTF8.GetBytes("""{"strings":{}}""");
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(content));
        ResourcePackManifest unsigned = new(
            "1.0", "calbetia-resources", "2.0.0", "stable", "1.0", "1.9.9", null,
            [new("ru", ResourcePackKind.Localization, "1.0.0", "https://cdn.example/ru.json", sha256, true, "ru-RU", [])],
            [new("logo", ResourceAssetKind.Image, "https://cdn.example/logo.png", sha256, content.Length)],
            100, null);
        // The manifest is serialized before a signature is attached, so these are the exact bytes
        // the signature covers.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(unsigned, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var signed = unsigned with
        {
            Signature = new("RS256", "resources-1", Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)))
        };
        var file = Path.Combine(TestDataRoot.NewPaths().Root, "ru.json");
        await File.WriteAllBytesAsync(file, content, None);

        Assert.True(verifier.ValidateManifest(signed).Success);
        Assert.True((await verifier.VerifyManifestSignatureAsync(signed, None)).Success);
        // Changing only RolloutPercentage changes the serialized payload, so the signature no
        // longer matches.
        Assert.Equal("RESOURCE_SIGNATURE_INVALID", (await verifier.VerifyManifestSignatureAsync(signed with { RolloutPercentage = 50 }, None)).ErrorCode);
        // A manifest with no signature is rejected with its own code, separate from an invalid
        // signature.
        Assert.Equal("RESOURCE_SIGNATURE_REQUIRED", (await verifier.VerifyManifestSignatureAsync(unsigned, None)).ErrorCode);
        // An asset URL using plain http fails validation, even though the manifest is otherwise
        // the signed one.
        Assert.Equal("RESOURCE_URL_INVALID", verifier.ValidateManifest(signed with { Assets = [signed.Assets[0] with { Url = "http://cdn.example/logo.png" }] }).ErrorCode);
        // A minimum launcher version of 1.5 is above the configured 1.4.0, so the manifest is
        // marked incompatible.
        Assert.Equal("RESOURCE_LAUNCHER_INCOMPATIBLE", verifier.ValidateManifest(signed with { MinLauncherVersion = "1.5" }).ErrorCode);
        // The expected hash is given in uppercase and still matches, so the comparison ignores
        // case.
        Assert.True((await verifier.VerifyFileSha256Async(file, sha256.ToUpperInvariant(), None)).Success);
        Assert.Equal("RESOURCE_SHA256_MISMATCH", (await verifier.VerifyFileSha256Async(file, new string('0', 64), None)).ErrorCode);
    }
}
