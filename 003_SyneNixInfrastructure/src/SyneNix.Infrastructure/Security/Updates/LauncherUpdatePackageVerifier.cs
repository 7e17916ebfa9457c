/*
 * Decides whether a downloaded update package may be trusted through two separate checks: the
 * file's SHA-256 against the announced hash, and the update's signature against the keys in the
 * options. Both outcomes go into the result, so a caller can tell a corrupt file from an unsigned
 * or wrongly signed one.
 */
using System.Security.Cryptography;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Updates;
using SyneNix.Core.Services.Updates;

namespace SyneNix.Infrastructure.Security.Updates;

/// <summary>
/// Trusts a staged update package only when its bytes hash to the announced SHA-256 and the update's
/// RS256 signature over the v2 update statement verifies against a pinned key. The public key the
/// update itself carries is never used; with no pinned key nothing verifies.
/// </summary>
public sealed class LauncherUpdatePackageVerifier(LauncherUpdateVerificationOptions options) : ILauncherUpdatePackageVerifier
{
    public async Task<LauncherUpdateVerificationResult> VerifyAsync(
        string packagePath,
        LauncherUpdateInfo update,
        CancellationToken cancellationToken)
    {
        bool shaVerified;
        try
        {
            // The file is shared for reading only, so other processes cannot write it while it is
            // hashed. Reads use an 81920-byte buffer with asynchronous I/O.
            await using var stream = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            var actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // Only a 64-character announced hash can match, so a null or short value fails here
            // instead of throwing. ToHexString gives uppercase, hence the case-insensitive
            // comparison.
            shaVerified = update.Sha256 is { Length: 64 }
                && string.Equals(Convert.ToHexString(actual), update.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable file fails both checks without the signature being tried.
            return new LauncherUpdateVerificationResult(false, false, "UPDATE_PACKAGE_UNREADABLE", Loc.T("Не удалось прочитать пакет обновления."));
        }

        // The signature is checked even when the hash fails, so the mismatch result still tells
        // whether the update data was properly signed.
        var signatureVerified = VerifySignature(update);
        if (!shaVerified)
        {
            return new LauncherUpdateVerificationResult(false, signatureVerified, "UPDATE_SHA256_MISMATCH", Loc.T("Пакет обновления повреждён: SHA-256 не совпадает."));
        }

        // The first flag carries the hash match and the second the signature. A package whose hash
        // passes but whose signature does not keeps the first flag true.
        return signatureVerified
            ? new LauncherUpdateVerificationResult(true, true, "UPDATE_VERIFIED", Loc.T("Пакет обновления проверен."))
            : new LauncherUpdateVerificationResult(true, false, "UPDATE_SIGNATURE_INVALID", Loc.T("Подпись пакета обновления не подтверждена доверенным ключом."));
    }

    private bool VerifySignature(LauncherUpdateInfo update)
    {
        // Any missing field or another algorithm means unverified, without decoding anything.
        // Sha256 is required because it goes into the statement.
        if (!string.Equals(update.SignatureAlgorithm, "RS256", StringComparison.Ordinal)
            || update.SignatureKeyId is null
            || update.Signature is null
            || update.Sha256 is null)
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(update.Signature);
        }
        catch (FormatException)
        {
            return false;
        }

        // The statement is built from the update's own fields, including the same Sha256 that the
        // file was checked against.
        var statement = UpdateManifestV2.Statement(
            update.Channel,
            update.Platform,
            update.LatestVersion,
            update.MinimumSupportedVersion,
            update.PackageSize,
            update.Sha256,
            update.PublishedAtUtc,
            update.ExpiresAtUtc);
        // Only the keys from the options are passed in, looked up by the update's key id.
        return UpdateManifestV2.VerifySignature(options.TrustedPublicKeysPemByKeyId, update.SignatureKeyId, signature, statement);
    }
}
