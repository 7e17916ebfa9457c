/*
 * Checks a theme pack in a fixed order and returns the first failure as a coded result: identity
 * and version fields, launcher compatibility, token count, names and values, then assets, and
 * finally the signature. Signature checks run only when the rules require one, and the injected
 * verifier is called last, after every structural check has passed. The rules and verifier are set
 * once in the constructor and shared by every call.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SyneNix.Core.Common;
using SyneNix.Theming.Models;

namespace SyneNix.Theming.Services;

/// <summary>
/// Validates theme packs before they are stored or applied.
/// </summary>
public sealed class ThemePackValidator : IThemePackValidator
{
	private readonly IThemePackSignatureVerifier _signatureVerifier;
	private readonly ThemePackValidationRules _rules;

	/// <summary>
	/// Initializes a new instance of the <see cref="ThemePackValidator"/> class.
	/// </summary>
	/// <param name="signatureVerifier">The verifier used when signatures are required.</param>
	/// <param name="rules">The launcher-specific validation rules.</param>
	public ThemePackValidator(
		IThemePackSignatureVerifier signatureVerifier,
		ThemePackValidationRules rules)
	{
		_signatureVerifier = signatureVerifier;
		_rules = rules;
	}

	/// <summary>
	/// Validates a theme pack model and its optional signature.
	/// </summary>
	/// <param name="themePack">The theme pack to validate.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <returns>A result describing whether the theme pack is valid.</returns>
	public async Task<Result> ValidateAsync(ThemePack themePack, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(themePack.Id))
		{
			return Result.Fail("THEME_ID_REQUIRED", "Theme pack id is required.");
		}

		if (string.IsNullOrWhiteSpace(themePack.DisplayName))
		{
			return Result.Fail("THEME_NAME_REQUIRED", "Theme pack display name is required.");
		}

		if (!Version.TryParse(themePack.Version, out _))
		{
			return Result.Fail("THEME_VERSION_INVALID", "Theme pack version must be a valid semantic version.");
		}

		if (!Version.TryParse(themePack.MinLauncherVersion, out var minimumVersion))
		{
			return Result.Fail("THEME_MIN_VERSION_INVALID", "Theme pack minimum launcher version is invalid.");
		}

		if (minimumVersion > _rules.CurrentLauncherVersion)
		{
			return Result.Fail("THEME_INCOMPATIBLE", "Theme pack requires a newer launcher version.");
		}

		if (themePack.Tokens.Count > _rules.MaxTokens)
		{
			return Result.Fail("THEME_TOO_MANY_TOKENS", "Theme pack contains too many tokens.");
		}

		// Required keys only have to be present here; each one still has to pass the prefix and
		// value checks in the loop below.
		foreach (var requiredKey in _rules.RequiredTokenKeys)
		{
			if (!themePack.Tokens.ContainsKey(requiredKey))
			{
				return Result.Fail("THEME_REQUIRED_TOKEN_MISSING", "Required token is missing: " + requiredKey);
			}
		}

		foreach (var token in themePack.Tokens)
		{
			// If AllowedTokenPrefixes is empty, Any is false for every key, so any pack with at
			// least one token fails.
			if (!_rules.AllowedTokenPrefixes.Any(prefix => token.Key.StartsWith(prefix, StringComparison.Ordinal)))
			{
				return Result.Fail("THEME_TOKEN_NOT_ALLOWED", "Theme token is not allowed: " + token.Key);
			}

			// A key can pass the prefix check but still fail here, because IsTokenValueValid
			// accepts only Ft.Color. and Ft.Radius. keys.
			if (!IsTokenValueValid(token.Key, token.Value))
			{
				return Result.Fail("THEME_TOKEN_INVALID", "Theme token value is invalid: " + token.Key);
			}
		}

		if (themePack.Assets.Count > _rules.MaxAssets)
		{
			return Result.Fail("THEME_TOO_MANY_ASSETS", "Theme pack contains too many assets.");
		}

		foreach (var asset in themePack.Assets)
		{
			if (string.IsNullOrWhiteSpace(asset.Key))
			{
				return Result.Fail("THEME_ASSET_KEY_REQUIRED", "Theme asset key is required.");
			}

			if (!Uri.TryCreate(asset.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
			{
				return Result.Fail("THEME_ASSET_URL_INVALID", "Theme asset must use HTTPS: " + asset.Key);
			}

			if (!IsSha256(asset.Sha256))
			{
				return Result.Fail("THEME_ASSET_HASH_INVALID", "Theme asset SHA-256 is invalid: " + asset.Key);
			}
		}

		// When no signature is required, any signature the pack carries is ignored entirely.
		if (!_rules.RequireSignature)
		{
			return Result.Ok();
		}

		if (themePack.Signature is null)
		{
			return Result.Fail("THEME_SIGNATURE_REQUIRED", "Theme pack signature is required.");
		}

		if (!string.Equals(themePack.Signature.Algorithm, "RS256", StringComparison.Ordinal))
		{
			return Result.Fail("THEME_SIGNATURE_ALGORITHM_INVALID", "Theme pack signature algorithm must be RS256.");
		}

		if (string.IsNullOrWhiteSpace(themePack.Signature.KeyId))
		{
			return Result.Fail("THEME_SIGNATURE_KEY_REQUIRED", "Theme pack signature key id is required.");
		}

		if (string.IsNullOrWhiteSpace(themePack.Signature.Value))
		{
			return Result.Fail("THEME_SIGNATURE_VALUE_REQUIRED", "Theme pack signature value is required.");
		}

		// The cancellation token is used only by this call; none of the checks above observe it.
		var verified = await _signatureVerifier.VerifyAsync(themePack, cancellationToken).ConfigureAwait(false);
		if (!verified)
		{
			return Result.Fail("THEME_SIGNATURE_INVALID", "Theme pack signature is invalid.");
		}

		return Result.Ok();
	}

	/// <summary>
	/// For example, "Ft.Radius.Medium" with 8 passes, and so does "64", but 65 or -1 fail. A color
	/// passes only if its role is allowed and its value is a "#"-prefixed hex string.
	/// </summary>
	private static bool IsTokenValueValid(string key, JsonNode? value)
	{
		if (key.StartsWith("Ft.Color.", StringComparison.Ordinal))
		{
			return ThemeTokenNames.IsAllowedColor(key, out _) && TryGetString(value, out var color) && IsHexColor(color);
		}

		if (key.StartsWith("Ft.Radius.", StringComparison.Ordinal))
		{
			return ThemeTokenNames.IsAllowedRadius(key) && TryGetDouble(value, out var radius) && radius is >= 0 and <= 64;
		}

		return false;
	}

	private static bool TryGetString(JsonNode? value, out string result)
	{
		result = string.Empty;
		// Only JSON string nodes succeed; a number or an object fails, and a string that is only
		// whitespace is rejected.
		if (value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var stringValue))
		{
			result = stringValue;
			return !string.IsNullOrWhiteSpace(result);
		}

		return false;
	}

	private static bool TryGetDouble(JsonNode? value, out double result)
	{
		result = 0;
		if (value is not JsonValue jsonValue)
		{
			return false;
		}

		// Double is tried first. The int, long and decimal branches cover nodes holding those CLR
		// types, and a numeric string such as "12.5" is parsed with the invariant culture.
		if (jsonValue.TryGetValue<double>(out result))
		{
			return true;
		}

		if (jsonValue.TryGetValue<int>(out var intValue))
		{
			result = intValue;
			return true;
		}

		if (jsonValue.TryGetValue<long>(out var longValue))
		{
			result = longValue;
			return true;
		}

		if (jsonValue.TryGetValue<decimal>(out var decimalValue))
		{
			result = (double)decimalValue;
			return true;
		}

		return jsonValue.TryGetValue<string>(out var stringValue)
			&& double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
	}

	private static bool IsHexColor(string value)
	{
		// The value must be "#" plus 6 or 8 hex digits, so "#FFF" is rejected. Either letter case
		// is allowed.
		if (value.Length != 7 && value.Length != 9)
		{
			return false;
		}

		if (value[0] != '#')
		{
			return false;
		}

		for (var index = 1; index < value.Length; index++)
		{
			var ch = value[index];
			var isHex = ch is >= '0' and <= '9'
				or >= 'a' and <= 'f'
				or >= 'A' and <= 'F';
			if (!isHex)
			{
				return false;
			}
		}

		return true;
	}

	private static bool IsSha256(string value)
	{
		// 64 hex characters encode the 32 bytes of a SHA-256 digest. Only the format is checked,
		// not the asset's content.
		if (value.Length != 64)
		{
			return false;
		}

		foreach (var ch in value)
		{
			var isHex = ch is >= '0' and <= '9'
				or >= 'a' and <= 'f'
				or >= 'A' and <= 'F';
			if (!isHex)
			{
				return false;
			}
		}

		return true;
	}
}
