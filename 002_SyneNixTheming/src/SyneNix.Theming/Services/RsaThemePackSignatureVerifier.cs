using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SyneNix.Theming.Models;

namespace SyneNix.Theming.Services;

/// <summary>
/// Verifies RS256 signed theme packs using configured public keys.
/// </summary>
public sealed class RsaThemePackSignatureVerifier : IThemePackSignatureVerifier
{
	/// <summary>
	/// Compact output, plus keys sorted by SortedDictionary, gives the byte layout the signer must
	/// reproduce exactly.
	/// </summary>
	private static readonly JsonSerializerOptions CanonicalJsonOptions = new()
	{
		WriteIndented = false
	};

	private readonly ThemePackValidationRules _rules;

	public RsaThemePackSignatureVerifier(ThemePackValidationRules rules)
	{
		_rules = rules;
	}

	/// <summary>
	/// Verifies the RS256 signature of a theme pack.
	/// </summary>
	/// <param name="themePack">The theme pack whose signature should be verified.</param>
	/// <param name="cancellationToken">A cancellation token that cancels verification before the signature is checked.</param>
	/// <returns><see langword="true"/> when a trusted public key validates the signature; otherwise <see langword="false"/>.</returns>
	/// <exception cref="OperationCanceledException">The supplied cancellation token was canceled.</exception>
	public Task<bool> VerifyAsync(ThemePack themePack, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();

		if (themePack.Signature is null)
		{
			return Task.FromResult(false);
		}

		// An unknown key id returns false instead of throwing.
		if (!_rules.PublicKeysPemByKeyId.TryGetValue(themePack.Signature.KeyId, out var publicKeyPem))
		{
			return Task.FromResult(false);
		}

		// Malformed base64 or PEM is reported as an unverified pack, not an exception.
		try
		{
			var payload = BuildUnsignedPayload(themePack);
			var signature = Convert.FromBase64String(themePack.Signature.Value);

			using var rsa = RSA.Create();
			rsa.ImportFromPem(publicKeyPem.AsSpan());

			return Task.FromResult(rsa.VerifyData(
				payload,
				signature,
				HashAlgorithmName.SHA256,
				RSASignaturePadding.Pkcs1));
		}
		catch (FormatException)
		{
			return Task.FromResult(false);
		}
		catch (CryptographicException)
		{
			return Task.FromResult(false);
		}
	}

	/// <summary>
	/// The signature covers only these fields, with their names and ordinal key order. Renaming or
	/// adding a field changes the bytes and fails every existing signature.
	/// </summary>
	private static byte[] BuildUnsignedPayload(ThemePack themePack)
	{
		var tokens = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal);
		foreach (var token in themePack.Tokens)
		{
			tokens[token.Key] = token.Value?.DeepClone();
		}

		// Assets keep their listed order; only the keys inside each asset are sorted.
		var assets = new List<SortedDictionary<string, string>>();
		foreach (var asset in themePack.Assets)
		{
			assets.Add(new SortedDictionary<string, string>(StringComparer.Ordinal)
			{
				["key"] = asset.Key,
				["sha256"] = asset.Sha256,
				["url"] = asset.Url
			});
		}

		var unsigned = new SortedDictionary<string, object?>(StringComparer.Ordinal)
		{
			["assets"] = assets,
			["displayName"] = themePack.DisplayName,
			["id"] = themePack.Id,
			["minLauncherVersion"] = themePack.MinLauncherVersion,
			["tokens"] = tokens,
			["version"] = themePack.Version
		};

		return JsonSerializer.SerializeToUtf8Bytes(unsigned, CanonicalJsonOptions);
	}
}
