/*
 * Checks a localization pack in a fixed order and returns the first failure as a coded Result. The
 * order is schema version, culture, version, fallback cultures, string count, each key and value,
 * and finally the RSA signature. All work is synchronous; the Task wrappers only satisfy the
 * interface, and cancellation is checked once at the start. Size limits come from
 * LocalizationPackValidationOptions, while public keys come from ResourcePackVerificationOptions,
 * looked up by key id.
 */
using SyneNix.Core.Common;
using SyneNix.Core.Models.Localization;
using SyneNix.Core.Services.Localization;
using SyneNix.Infrastructure.Services.Resources;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyneNix.Infrastructure.Persistence.Localization;

public sealed class LocalizationPackValidator(
    ResourcePackVerificationOptions resourceOptions,
    LocalizationPackValidationOptions options) : ILocalizationPackValidator
{
    /// <summary>
    /// Web defaults; the signature check serializes with these, so the signed bytes must equal
    /// exactly this serialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public Task<Result> ValidateAsync(LocalizationPack pack, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(pack.SchemaVersion))
            return Task.FromResult(Result.Fail("LOCALIZATION_SCHEMA_REQUIRED", "Localization pack schema version is required."));

        // Only the exact string 1.0 is accepted, so 1.00 or 1 fail.
        if (!string.Equals(pack.SchemaVersion, "1.0", StringComparison.Ordinal))
            return Task.FromResult(Result.Fail("LOCALIZATION_SCHEMA_UNSUPPORTED", "Localization pack schema version is not supported."));

        if (!IsCultureValid(pack.Culture))
            return Task.FromResult(Result.Fail("LOCALIZATION_CULTURE_INVALID", "Localization pack culture is invalid."));

        if (string.IsNullOrWhiteSpace(pack.Version))
            return Task.FromResult(Result.Fail("LOCALIZATION_VERSION_REQUIRED", "Localization pack version is required."));

        // The count is checked before the contents, so an oversized list fails without any entry
        // being examined.
        if (pack.Fallback.Count > options.MaxFallbackCultures)
            return Task.FromResult(Result.Fail(
                "LOCALIZATION_TOO_MANY_FALLBACKS",
                "Localization pack has too many fallback cultures."));

        foreach (string fallback in pack.Fallback)
        {
            // Each fallback must be a known culture name or the literal default, compared
            // case-sensitively.
            if (!IsCultureValid(fallback) && !string.Equals(fallback, "default", StringComparison.Ordinal))
                return Task.FromResult(Result.Fail("LOCALIZATION_FALLBACK_INVALID", "Localization pack fallback culture is invalid."));
        }

        if (pack.Strings.Count == 0)
            return Task.FromResult(Result.Fail("LOCALIZATION_EMPTY", "Localization pack must contain at least one string."));

        if (pack.Strings.Count > options.MaxStrings)
            return Task.FromResult(Result.Fail("LOCALIZATION_TOO_MANY_STRINGS", "Localization pack contains too many strings."));

        // Characters are checked before length, so an over-long key with a bad character reports
        // KEY_INVALID rather than KEY_TOO_LONG.
        foreach ((string key, string value) in pack.Strings)
        {
            if (!IsKeyValid(key))
                return Task.FromResult(Result.Fail("LOCALIZATION_KEY_INVALID", "Localization key is invalid: " + key));

            if (key.Length > options.MaxKeyLength)
                return Task.FromResult(Result.Fail("LOCALIZATION_KEY_TOO_LONG", "Localization key is too long: " + key));

            if (value.Length > options.MaxValueLength)
                return Task.FromResult(Result.Fail("LOCALIZATION_VALUE_TOO_LONG", "Localization value is too long: " + key));
        }

        return VerifySignature(pack);
    }

    private Task<Result> VerifySignature(LocalizationPack pack)
    {
        // An absent signature is the only case where RequireSignature matters; a signature that is
        // present is always verified.
        if (pack.Signature is null)
            return Task.FromResult(options.RequireSignature
                ? Result.Fail("LOCALIZATION_SIGNATURE_REQUIRED", "Localization pack signature is required.")
                : Result.Ok());

        if (!string.Equals(pack.Signature.Algorithm, "RS256", StringComparison.Ordinal))
            return Task.FromResult(Result.Fail(
                "LOCALIZATION_SIGNATURE_ALGORITHM_INVALID",
                "Localization pack signature algorithm must be RS256."));

        // An unknown key id fails the pack rather than skipping verification.
        if (!resourceOptions.PublicKeysPemByKeyId.TryGetValue(pack.Signature.KeyId, out string? publicKeyPem))
            return Task.FromResult(Result.Fail("LOCALIZATION_SIGNATURE_KEY_UNKNOWN", "Localization pack signature key is unknown."));

        try
        {
            // The signature covers the pack with its Signature set to null, serialized with
            // JsonOptions and encoded as UTF-8. The with-expression builds a copy and leaves pack
            // unchanged.
            LocalizationPack unsigned = pack with { Signature = null };
            byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(unsigned, JsonOptions));
            // Bad base64 here throws FormatException, which is caught below.
            byte[] signature = Convert.FromBase64String(pack.Signature.Value);
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            // RS256 here means PKCS#1 v1.5 padding over a SHA-256 hash of the payload.
            return Task.FromResult(rsa.VerifyData(
                payload,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1)
                ? Result.Ok()
                : Result.Fail("LOCALIZATION_SIGNATURE_INVALID", "Localization pack signature is invalid."));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            // Malformed base64, key or signature data share the SIGNATURE_INVALID code with a
            // failed check, but carry a different message.
            return Task.FromResult(Result.Fail("LOCALIZATION_SIGNATURE_INVALID", "Localization pack signature cannot be verified."));
        }
    }

    private static bool IsCultureValid(string culture)
    {
        if (string.IsNullOrWhiteSpace(culture))
            return false;

        try
        {
            // Throws CultureNotFoundException for names it does not recognize; the returned
            // instance itself is discarded.
            _ = CultureInfo.GetCultureInfo(culture);
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Allows only lowercase ASCII letters, digits, '.', '_' and '-', so nav.play passes while
    /// Nav.Play and nav play fail.
    /// </summary>
    private static bool IsKeyValid(string key) => !string.IsNullOrWhiteSpace(key)
        && key.All(c =>
            c is >= 'a' and <= 'z'
            || c is >= '0' and <= '9'
            || c == '.'
            || c == '_'
            || c == '-');
}
