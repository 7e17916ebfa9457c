/*
 * Checks that LauncherUpdatePackageVerifier accepts an update only when both the package hash and
 * the signature check out. It signs one release statement with a fresh RSA key and then runs four
 * checks on the same package. The first verifier trusts the signing key under the update's key id.
 * The second trusts a different key. The third uses the built-in pinned keys. The last trusts the
 * right key but is handed a wrong digest.
 */
using System.Security.Cryptography;
using System.Text;
using SyneNix.Core.Models.Updates;
using SyneNix.Infrastructure.Security.Updates;

namespace SyneNix.Tests.Infrastructure;

public sealed class LauncherUpdatePackageVerifierTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task OnlyAPackageSignedByATrustedKeyVerifies()
    {
        using var signer = RSA.Create(3072);
        using var other = RSA.Create(3072);
        var package = Path.Combine(TestDataRoot.NewPaths().Root, "ft-launcher-2.1.0.zip");
        await File.WriteAllTextAsync(package, "update package", None);
        // Lowercase hex SHA-256 of the bytes actually on disk, which the update record must repeat
        // for the hash check to pass.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(package, None)));
        var published = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        // The statement is the exact text that gets signed. Its size argument of 14 is the UTF-8
        // length of "update package", and it expires 30 days after publication.
        var statement = UpdateManifestV2.Statement("stable", "win-x64", "2.1.0", "2.0.0", 14, sha256, published, published.AddDays(30));
        var signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(statement), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Platform, minimum version, size and expiry are set to the same values passed to
        // Statement, so the record and the signed text describe one release. The record also
        // carries the signer's own public key.
        LauncherUpdateInfo update = new("2.0.0", "2.1.0", "stable", true, "https://cdn.example/u.zip", sha256, published, "",
            Signature: signature, SignatureKeyId: "release-1", SignaturePublicKeyPem: signer.ExportSubjectPublicKeyInfoPem())
        {
            Platform = "win-x64",
            MinimumSupportedVersion = "2.0.0",
            PackageSize = 14,
            ExpiresAtUtc = published.AddDays(30),
        };

        var trusted = await Verifier(signer).VerifyAsync(package, update, None);
        var untrusted = await Verifier(other).VerifyAsync(package, update, None);
        // The pinned keys cannot include a key generated during the run, so only the hash should
        // pass. Together with the untrusted case, this shows a public key carried inside the
        // update does not make its signature trusted.
        var pinned = await new LauncherUpdatePackageVerifier(new() { TrustedPublicKeysPemByKeyId = PinnedUpdateKeys.All }).VerifyAsync(package, update, None);
        // Only the expected digest is swapped for another 64-character value; the signature and
        // the trusted key stay correct.
        var tampered = await Verifier(signer).VerifyAsync(package, update with { Sha256 = new string('0', 64) }, None);

        Assert.True(trusted.IsValid, trusted.Code);
        Assert.Equal((true, false), (untrusted.Sha256Verified, untrusted.SignatureVerified));
        Assert.Equal((true, false), (pinned.Sha256Verified, pinned.SignatureVerified));
        Assert.False(tampered.Sha256Verified);
    }

    /// <summary>
    /// Maps the key id "release-1", which the update names in SignatureKeyId, to the given key's
    /// public PEM.
    /// </summary>
    private static LauncherUpdatePackageVerifier Verifier(RSA key) => new(new LauncherUpdateVerificationOptions
    {
        TrustedPublicKeysPemByKeyId = new Dictionary<string, string> { ["release-1"] = key.ExportSubjectPublicKeyInfoPem() }
    });
}
