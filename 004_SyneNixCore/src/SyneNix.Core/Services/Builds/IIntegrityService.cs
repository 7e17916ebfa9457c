/*
 * Build integrity contract. CreateManifestAsync builds a BuildManifest from a build id, Minecraft
 * version, loader name and mods directory. SaveManifestAsync and LoadManifestAsync keep it at a
 * file path. ValidateAsync checks a manifest against a ModPolicy and returns a
 * ModValidationResult.
 */
using SyneNix.Core.Models.Builds;

namespace SyneNix.Core.Services.Builds;

public interface IIntegrityService
{
    Task<BuildManifest> CreateManifestAsync(
        string buildId,
        string minecraftVersion,
        string loader,
        string modsDirectory,
        CancellationToken cancellationToken);

    Task SaveManifestAsync(
        BuildManifest manifest,
        string filePath,
        CancellationToken cancellationToken);

    Task<BuildManifest> LoadManifestAsync(
        string filePath,
        CancellationToken cancellationToken);

    Task<ModValidationResult> ValidateAsync(
        BuildManifest manifest,
        ModPolicy policy,
        CancellationToken cancellationToken);
}
