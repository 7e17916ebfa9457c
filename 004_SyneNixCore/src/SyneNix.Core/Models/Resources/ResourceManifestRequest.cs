/*
 * Immutable record holding the launcher version, channel and culture strings for a manifest
 * request.
 */
namespace SyneNix.Core.Models.Resources;

public sealed record ResourceManifestRequest(
    string LauncherVersion,
    string Channel,
    string Culture);
