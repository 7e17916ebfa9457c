/*
 * Immutable record holding one published launcher release: its artifacts, Java rules,
 * authlib-injector arguments, server access list and Drasl status.
 */
namespace SyneNix.Core.Models.Launcher;

/// <summary>
/// SignedPayloadJson is optional and defaults to null when not passed.
/// </summary>
public sealed record LauncherManifest(
    string ManifestId,
    string Channel,
    string Version,
    DateTimeOffset PublishedAtUtc,
    string Signature,
    IReadOnlyList<LauncherArtifact> Artifacts,
    IReadOnlyDictionary<string, string> JavaRules,
    IReadOnlyDictionary<string, string> AuthlibInjectorArguments,
    IReadOnlyList<LauncherServerAccess> Servers,
    LauncherDraslStatus DraslStatus,
    string? SignedPayloadJson = null);
