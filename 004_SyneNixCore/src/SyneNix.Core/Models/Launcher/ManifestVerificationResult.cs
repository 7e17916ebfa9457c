/*
 * Immutable record giving a manifest check's outcome, with an optional code, message and key id.
 */
namespace SyneNix.Core.Models.Launcher;

public sealed record ManifestVerificationResult(
    bool IsValid,
    string? Code,
    string? Message,
    string? KeyId);
