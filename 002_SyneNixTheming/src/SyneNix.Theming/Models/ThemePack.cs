/*
 * Describes a theme pack as immutable records (identity, minimum launcher version, token values as
 * JSON nodes, assets with SHA-256 hashes and a signature) plus the limits a pack is checked
 * against.
 */
using System.Text.Json.Nodes;

namespace SyneNix.Theming.Models;

public sealed record ThemePack(
    string Id,
    string DisplayName,
    string Version,
    string MinLauncherVersion,
    IReadOnlyDictionary<string, JsonNode> Tokens,
    IReadOnlyList<ThemeAsset> Assets,
    ThemeSignature Signature);

public sealed record ThemeAsset(string Key, string Url, string Sha256);

public sealed record ThemeSignature(string Algorithm, string KeyId, string Value);

/// <summary>
/// AddTheming registers a default instance of these rules unless the host has registered its own.
/// </summary>
public sealed class ThemePackValidationRules
{
    public Version CurrentLauncherVersion { get; init; } = new(0, 8, 0);
    public int MaxTokens { get; init; } = 128;
    public int MaxAssets { get; init; } = 32;
    public bool RequireSignature { get; init; } = true;

    /// <summary>
    /// Empty by default, so no key id resolves to a key until a host sets this; key ids compare
    /// ordinally, so case matters.
    /// </summary>
    public IReadOnlyDictionary<string, string> PublicKeysPemByKeyId { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public IReadOnlySet<string> RequiredTokenKeys { get; init; } =
        new HashSet<string>(StringComparer.Ordinal) { "Ft.Color.Background.App", "Ft.Color.Background.Surface", "Ft.Color.Interactive.Primary", "Ft.Color.Text.Primary" };

    public IReadOnlyList<string> AllowedTokenPrefixes { get; init; } = ["Ft.Color.", "Ft.Radius."];
}
