/*
 * Immutable record of a secret's name, last update time and storage kind; it has no field for the
 * secret value.
 */
namespace SyneNix.Core.Models.Security;

public sealed record StoredSecretMetadata(
    string Name,
    DateTimeOffset UpdatedAtUtc,
    string StorageKind);
