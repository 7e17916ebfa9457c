/*
 * Verifies a launcher manifest's RS256 signature against a list of published keys and returns a
 * coded failure for the first check that does not pass. Verify runs these checks in a fixed order:
 * signature format, payload presence, key id, key validity now, algorithm, payload digest, base64
 * decoding, key import and size, and finally the RSA check itself.
 */
using System.Security.Cryptography;
using System.Text;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Launcher;
using SyneNix.Core.Services.Launcher;

namespace SyneNix.Infrastructure.Security.Manifest;

/// <summary>
/// Checks a launcher manifest as HttpLauncherManifestService hands it over: Signature is "{keyId}:{base64 RS256}",
/// ManifestId is the envelope's payloadDigest ("sha256:" + lowercase hex), SignedPayloadJson is the signed payload text.
/// </summary>
public sealed class RsaLauncherManifestVerifier : ILauncherManifestVerifier
{
    private const string Rs256 = "RS256";
    private const string DigestPrefix = "sha256:";
    /// <summary>
    /// Keys under 2048 bits are refused even when a signature made with them would verify.
    /// </summary>
    private const int MinKeySize = 2048;

    public Task<ManifestVerificationResult> VerifyAsync(
        LauncherManifest manifest,
        IReadOnlyList<LauncherManifestKey> keys,
        CancellationToken cancellationToken)
    {
        // The work is synchronous, so cancellation is observed only once, before it starts. The
        // time is read once, so every key is judged at the same instant.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Verify(manifest, keys, DateTimeOffset.UtcNow));
    }

    private static ManifestVerificationResult Verify(LauncherManifest manifest, IReadOnlyList<LauncherManifestKey> keys, DateTimeOffset now)
    {
        var signed = manifest.Signature ?? string.Empty;
        // The last colon splits, so the key id may itself contain colons while the base64 part
        // cannot. For example, 'k1:QUJD' gives key id 'k1'. No colon, a leading colon (empty id)
        // or a trailing colon (empty signature) counts as unsigned.
        var separator = signed.LastIndexOf(':');
        if (separator <= 0 || separator == signed.Length - 1)
        {
            return Fail("MANIFEST_SIGNATURE_MISSING", Loc.T("Манифест лаунчера пришёл без подписи."), null);
        }

        var keyId = signed[..separator];
        if (string.IsNullOrEmpty(manifest.SignedPayloadJson))
        {
            return Fail("MANIFEST_PAYLOAD_MISSING", Loc.T("Манифест лаунчера пришёл без подписанных данных."), keyId);
        }

        // All keys with the id are collected first, so an unknown id and a key that is not valid
        // now are told apart. Several keys may share one id.
        var candidates = keys.Where(key => string.Equals(key.KeyId, keyId, StringComparison.Ordinal)).ToArray();
        if (candidates.Length == 0)
        {
            return Fail("MANIFEST_KEY_UNKNOWN", Loc.T("Манифест подписан неизвестным ключом."), keyId);
        }

        // ValidFromUtc is inclusive and ValidToUtc exclusive, and a null end means no expiry. The
        // first key valid now is used.
        var signingKey = candidates.FirstOrDefault(key => key.ValidFromUtc <= now && (key.ValidToUtc is null || now < key.ValidToUtc));
        if (signingKey is null)
        {
            return Fail("MANIFEST_KEY_NOT_VALID_NOW", Loc.T("Срок действия ключа подписи манифеста истёк или ещё не наступил."), keyId);
        }

        // The algorithm is taken from the chosen key, not from the signature text.
        if (!string.Equals(signingKey.Algorithm, Rs256, StringComparison.Ordinal))
        {
            return Fail("MANIFEST_ALGORITHM_UNSUPPORTED", Loc.T("Манифест подписан неподдерживаемым алгоритмом."), keyId);
        }

        var payload = Encoding.UTF8.GetBytes(manifest.SignedPayloadJson);
        // The hex must be lowercase, since the ordinal comparison rejects the same digest in
        // uppercase. A payload altered after hashing fails here, before any signature work.
        if (!string.Equals(manifest.ManifestId, DigestPrefix + Convert.ToHexStringLower(SHA256.HashData(payload)), StringComparison.Ordinal))
        {
            return Fail("MANIFEST_DIGEST_MISMATCH", Loc.T("Контрольная сумма манифеста не совпадает с его содержимым."), keyId);
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signed[(separator + 1)..]);
        }
        catch (FormatException)
        {
            return Fail("MANIFEST_SIGNATURE_MALFORMED", Loc.T("Подпись манифеста повреждена."), keyId);
        }

        using var rsa = RSA.Create();
        try
        {
            // Unreadable PEM text surfaces as either exception type, and both map to the same
            // code.
            rsa.ImportFromPem(signingKey.PublicKeyPem);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            return Fail("MANIFEST_KEY_INVALID", Loc.T("Ключ подписи манифеста не читается."), keyId);
        }

        if (rsa.KeySize < MinKeySize)
        {
            return Fail("MANIFEST_KEY_INVALID", Loc.T("Ключ подписи манифеста слишком короткий."), keyId);
        }

        // PKCS#1 v1.5 padding with SHA-256 is what RS256 names. The signature is checked over the
        // same UTF-8 payload bytes that were hashed for the digest.
        return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            ? new ManifestVerificationResult(true, null, null, keyId)
            : Fail("MANIFEST_SIGNATURE_INVALID", Loc.T("Подпись манифеста не сходится: данные могли быть подменены."), keyId);
    }

    private static ManifestVerificationResult Fail(string code, string message, string? keyId) => new(false, code, message, keyId);
}
