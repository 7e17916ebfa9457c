/*
 * Immutable record pairing a key id and algorithm with a PEM public key and its validity window.
 */
namespace SyneNix.Core.Models.Launcher;

public sealed record LauncherManifestKey(
    string KeyId,
    string Algorithm,
    string PublicKeyPem,
    DateTimeOffset ValidFromUtc,
    DateTimeOffset? ValidToUtc);
