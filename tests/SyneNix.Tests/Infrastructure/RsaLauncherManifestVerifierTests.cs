/*
 * Checks RsaLauncherManifestVerifier in two ways: against a manifest signed here with a fresh
 * 2048-bit RSA key, and against the manifest and keys the StandIn server serves. The first test
 * signs the payload's UTF-8 bytes with SHA-256 and PKCS#1 v1.5 padding, stores the signature as
 * "keyId:base64" and sets the manifest id to the payload's "sha256:" digest. It then alters the
 * payload, the digest or the key id to see which result code each failure yields. The second test
 * fetches both halves through HttpLauncherManifestService.
 */
using System.Security.Cryptography;
using System.Text;
using SyneNix.Core.Models.Launcher;
using SyneNix.Infrastructure.Security.Manifest;
using SyneNix.Infrastructure.Services.External.CalbeTiaLauncher;

namespace SyneNix.Tests.Infrastructure;

public sealed class RsaLauncherManifestVerifierTests(StandIn standIn)
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly HttpClient Http = new();
    private readonly RsaLauncherManifestVerifier _verifier = new();

    [Fact]
    public async Task OnlyTheUntouchedPayloadSignedByAKnownKeyVerifies()
    {
        using var rsa = RSA.Create(2048);
        // The key id "test-key" is what the prefix of the manifest's Signature must name for this
        // key to be found.
        LauncherManifestKey[] keys = [new("test-key", "RS256", rsa.ExportSubjectPublicKeyInfoPem(), DateTimeOffset.UtcNow.AddDays(-1), null)];
        const string payload = """{"schemaVersion":1,"environment":"test"}""";
        var bytes = Encoding.UTF8.GetBytes(payload);
        var signature = Convert.ToBase64String(rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var manifest = Manifest(Digest(payload), "test-key:" + signature, payload);

        var valid = await _verifier.VerifyAsync(manifest, keys, None);
        // Changing one letter's case keeps the JSON shape but changes its bytes, so the old digest
        // no longer matches.
        var forged = payload.Replace("\"test\"", "\"tesT\"");
        var tampered = await _verifier.VerifyAsync(manifest with { SignedPayloadJson = forged }, keys, None);
        // With the digest recomputed, that check passes, so the failure has to come from the RSA
        // signature over the forged bytes. The tampered case above expects the digest code rather
        // than this one.
        var redigested = await _verifier.VerifyAsync(manifest with { SignedPayloadJson = forged, ManifestId = Digest(forged) }, keys, None);
        // The signature bytes are unchanged and valid, but the prefix names a key that is not in
        // the list.
        var unknownKey = await _verifier.VerifyAsync(manifest with { Signature = "other-key:" + signature }, keys, None);

        Assert.Equal((true, "test-key"), (valid.IsValid, valid.KeyId));
        Assert.False(tampered.IsValid);
        Assert.Equal("MANIFEST_DIGEST_MISMATCH", tampered.Code);
        Assert.False(redigested.IsValid);
        Assert.Equal("MANIFEST_SIGNATURE_INVALID", redigested.Code);
        Assert.False(unknownKey.IsValid);
        Assert.Equal("MANIFEST_KEY_UNKNOWN", unknownKey.Code);
    }

    [Fact]
    public async Task TheStandInManifestVerifiesWithItsServedKeys()
    {
        HttpLauncherManifestService manifests = new(Http, new MemorySettings(standIn.Settings));
        LauncherManifest manifest = (await manifests.GetPublicManifestAsync(None))!;
        IReadOnlyList<LauncherManifestKey> keys = await manifests.GetManifestKeysAsync(None);

        var result = await _verifier.VerifyAsync(manifest, keys, None);

        Assert.True(result.IsValid, result.Code);
        // The reported KeyId must be exactly the text before the colon in the served Signature.
        Assert.StartsWith(result.KeyId + ":", manifest.Signature, StringComparison.Ordinal);
    }

    /// <summary>
    /// Lower-case hex of SHA-256 over the UTF-8 bytes, prefixed "sha256:". This must equal what the
    /// verifier recomputes for the payload to pass.
    /// </summary>
    private static string Digest(string payload) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    /// <summary>
    /// Only the id, signature and signed payload vary. The other arguments are empty collections or
    /// null!.
    /// </summary>
    private static LauncherManifest Manifest(string digest, string signature, string payload)
        => new(digest, "test", "1.0", DateTimeOffset.UtcNow, signature, [], new Dictionary<string, string>(), new Dictionary<string, string>(), [], null!, payload);
}
